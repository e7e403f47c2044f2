using System;
using System.Configuration;

namespace SignedConfigExample
{
    /// <summary>
    /// Prints the settings of its own signed App.config, read through the configuration system
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            try
            {
                // appSettings is signed, connectionStrings signed and obfuscated
                foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                {
                    Console.WriteLine("{0} = {1}", key, ConfigurationManager.AppSettings[key]);
                }
                foreach (ConnectionStringSettings setting in ConfigurationManager.ConnectionStrings)
                {
                    Console.WriteLine("{0} = {1}", setting.Name, setting.ConnectionString);
                }
            }
            catch (Exception error)
            {
                // the configuration system refused a section
                Console.WriteLine(error.GetBaseException().Message);
                return 1;
            }
            return 0;
        }
    }
}
