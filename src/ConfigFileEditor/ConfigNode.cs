using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Windows.Forms;
using System.Xml;

namespace ConfigFileEditor
{
    #region Events
    /// <summary>
    ///  Provides data for ConfigNodes's  events
    /// </summary>
    public class ConfigNodeEventArgs : EventArgs
    {
        private ConfigNode node;

        /// <summary>
        /// The node associated with the event
        /// </summary>
        public ConfigNode Node
        {
            get { return node; }
            set { node = value; }
        }

        /// <summary>
        /// Constructor to initalize ConfigNodeEventArgs
        /// </summary>
        /// <param name="Node">node asociated with this event</param>
        public ConfigNodeEventArgs(ConfigNode Node)
        {
            node = Node;
        }
    }
    #endregion

    /// <summary>
    /// Represents a configuration node in the tree view. Contains all the
    /// data about the encrypted section such as the XML, configuration 
    /// provider, and name of the node.
    /// </summary>
    public class ConfigNode 
    {
        /// <summary>
        /// Null when the section has no EncryptedData child or no matching provider was found.
        /// Contents then reads and writes the XML as plain text.
        /// </summary>
        private ProtectedConfigurationProvider protectionProvider;
        private XmlNode xml;

        /// <summary>
        /// Fires if just the contents of the node are changed rather than the actual
        /// state of the node
        /// </summary>
        public event EventHandler<ConfigNodeEventArgs> ContentsChanged;

        /// <summary>
        /// When set, Contents bypasses the provider and treats the inner XML as plain text, even if
        /// a provider is present.
        /// </summary>
        private bool error = false;

        /// <summary>
        /// Constructor to initialize an XmlNode and check to see if its
        /// encrypted, if so gets the protection provider
        /// </summary>
        /// <param name="Xml">The XmlNode associated with this object</param>
        public ConfigNode(XmlNode Xml)
        {
            xml = Xml;
            // The provider is resolved once, here. Assigning Xml later does not look it up again.
            protectionProvider = GetProtectionProvider();
        }

        /// <summary>
        /// The XmlNode associated with this node
        /// </summary>
        public XmlNode Xml
        {
            get { return xml; }
            set { xml = value; }
        }

        /// <summary>
        /// Gets whether this node is the root node
        /// </summary>
        public bool IsRoot
        {
            // Only a node with no parent counts as root. The Contents setter casts Xml to
            // XmlDocument on that basis, so the root is expected to be the document itself.
            get { return xml.ParentNode == null; }
        }
        
        /// <summary>
        /// Gets / sets whether the node can be edited or not
        /// </summary>
        public bool HasError
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Gets / sets the protection provider
        /// </summary>
        public ProtectedConfigurationProvider ProtectionProvider
        {
            get { return protectionProvider; }
            set { protectionProvider = value; }
        }

        /// <summary>
        /// If the node is encrypted this will decrypt the contents, get the inner contents, and then 
        /// encrypt it again.
        /// </summary>
        public string Contents
        {
            get
            {
                // The root shows the whole file as OuterXml. A section shows only its inner XML,
                // decrypted when a provider is set and HasError is false.
                if (IsRoot)
                {
                    return Xml.OuterXml;
                }
                else
                {
                    if (protectionProvider != null && !error )
                    {
                        XmlNode node=GetEncryptedDataChildElement();
                        // Decrypt is given the EncryptedData element, not the section, and only
                        // the returned node is read; the stored XML is left as it is.
                        return protectionProvider.Decrypt(node).InnerXml;
                    }
                    else
                    {
                        return Xml.InnerXml;
                    }
                }
            }
            // Any parse, decrypt or encrypt exception escapes before ContentsChanged, so the event
            // is raised only after a successful write.
            set
            {
                if (IsRoot)
                {
                    // parse first: a failed LoadXml would leave the document empty
                    new XmlDocument().LoadXml(value);
                    ((XmlDocument)Xml).PreserveWhitespace=true;
                    ((XmlDocument)Xml).LoadXml(value);
                }
                else
                {
                    if (protectionProvider != null && !error )
                    {
                        //Decrypt the node
                        XmlNode node = GetEncryptedDataChildElement();
                        XmlNode decryptedNode = protectionProvider.Decrypt(node);
                        // The new text replaces the decrypted children. The result is then
                        // encrypted again and becomes the section's only content.
                        decryptedNode.InnerXml = value;

                        //Encrypt it
                        Xml.InnerXml = protectionProvider.Encrypt(decryptedNode).OuterXml;
                    }
                    else
                    {
                        // parse on a copy first: a failed InnerXml would leave the section empty
                        Xml.CloneNode(false).InnerXml = value;
                        Xml.InnerXml = value;
                    }
                }
                //Fire event
                if (ContentsChanged != null) ContentsChanged(this, new ConfigNodeEventArgs(this));
            }
        }


        ///<summary>
        /// Gets the EncryptedData child element node
        /// </summary>
        private XmlNode GetEncryptedDataChildElement()
        {
                // Returns null when there is no child element with exactly this name; the match is
                // case-sensitive.
                return xml["EncryptedData"];
        }

        /// <summary>
        /// Gets the protection provider for the encrypted node
        /// </summary>
        /// <returns>An object of type ProtectedConfigurationProvider</returns>
        private ProtectedConfigurationProvider GetProtectionProvider()
        {
             // Without an EncryptedData child the section is treated as plain, whatever
             // configProtectionProvider says.
             if(GetEncryptedDataChildElement() == null) return null;
            string name = null;
            if (xml.Attributes != null  && xml.Attributes["configProtectionProvider"] != null)

            {
                name = xml.Attributes["configProtectionProvider"].Value;
            }

            //Get providers set in the file, and in the machine.config as an array of
            //providerInfo objects
            ProviderInfo defaultProv;
            // Reads machine.config and this file on every call, so each encrypted node parses the
            // machine file again.
            System.Collections.Generic.List<ProviderInfo> infos = ProviderInfo.GetProviders(xml.OwnerDocument, out defaultProv);
            //Iterate through each protection profider found in the provider file and see if the name of the provider 
            //specified in the encrypted node can be found in the list of providers available.
            ProviderInfo foundInfo = null;
            //If the node is set to use the default provider, and a default provider exists, set foundInfo to defaultProv.
            //Otherwise look through the list of available providers for  the correct provider.
            if (name == null)
            {
                // A missing configProtectionProvider attribute means the default provider. If
                // there is none, the node is left without a provider.
                if (defaultProv == null )
                {
                    return null;
                }
                else
                {
                    foundInfo = defaultProv;    
                }
            }
            else
            {
                foreach (ProviderInfo info in infos)
                {
                    // Names match case-insensitively and the first match wins, whereas
                    // GetProviders keeps the last match as the default.
                    if (info.Name.ToUpperInvariant() == name.ToUpperInvariant())
                    {
                        foundInfo = info;
                        break;
                    }
                }
            }
            // If foundInfo is not null the provider was found
            if (foundInfo != null)
            {
                // Create can throw if the type cannot be loaded or built, and that exception
                // escapes the ConfigNode constructor.
                return foundInfo.Create();
            }
            else
                //Provider was not found return null
            return null;
        }
    }


    /// <summary>
    /// Class used to load protection providers from a config file
    /// </summary>
    internal class ProviderInfo
    {
        private string name;
        private string type;
        private NameValueCollection config;

        /// <summary>
        /// Constructor to initalize object background
        /// </summary>
        /// <param name="Name">Name of protection provider</param>
        /// <param name="Type">type of protection provider</param>
        /// <param name="Configuration">Required parameters for provider</param>
        internal ProviderInfo(string Name,string Type,NameValueCollection Configuration)
        {
            // Name and Type must never be null, because lookups call ToUpperInvariant on Name and
            // Create loads Type. Configuration may be null.
            if(Name==null) throw new Exception("Name cannot be null");
            if(Type==null) throw new Exception("Type cannot be null");
            name = Name;
            type = Type;
            config = Configuration;
        }

        /// <summary>
        /// Gets/sets the name of the provider
        /// </summary>
        public string Name
        {
            get { return name; }
            set 
            {
                if(value == null)throw new Exception("Name cannot be null");
                name = value;
            }
        }

        /// <summary>
        /// Gets/sets the type of the provider
        /// </summary>
        public string Type
        {
            get { return type; }
            set 
            {
                if(value == null)throw new Exception("Type cannot be null");
                type = value;
            }
        }

        /// <summary>
        /// Gets/sets the required parameters for the provider
        /// </summary>
        public NameValueCollection Configuration
        {
            get { return config; }
            set { config = value; }
        }

        /// <summary>
        /// Returns list of providers in an app.config or web.config file
        /// </summary>
        /// <param name="Doc">XmlDocument of web.config or application.config</param>
        /// <returns>An array of ProtectionProviders found in the config file</returns>
        public static System.Collections.Generic.List<ProviderInfo> GetProviders(XmlDocument Doc, out ProviderInfo DefaultProvider)
        {
            System.Collections.Generic.List<ProviderInfo> providers = new System.Collections.Generic.List<ProviderInfo>();
            DefaultProvider = null;
            string defaultProviderName = null;

            // Pass 0 reads machine.config and pass 1 this file. This order lets the file's clear
            // and remove entries drop machine-level providers, and lets its defaultProvider
            // replace the machine one.
            for (int n = 0; n < 2; n++)
            {
                XmlNodeList nodes = null;
                
                if (n == 0)
                {
                    //Load machine setting into an XmlDocument
                    XmlDocument machineDoc =new XmlDocument();
                    // The machine configuration object only supplies the path; the file is parsed
                    // as plain XML, and a read failure propagates to the caller.
                    machineDoc.Load(System.Configuration.ConfigurationManager.OpenMachineConfiguration().FilePath);
                    //XPath the providers node
                    nodes = machineDoc.SelectNodes("//configuration/configProtectedData/providers");
                }
                else
                {
                    //XPath the providers node
                    nodes = Doc.SelectNodes("//configuration/configProtectedData/providers");
                }

                if (nodes != null && nodes.Count>0)
                {
                    //Get the default provider name
                    if (nodes[0].ParentNode.Attributes["defaultProvider"] != null)
                    {
                        // Only the parent of the first providers element is checked for
                        // defaultProvider.
                        defaultProviderName = nodes[0].ParentNode.Attributes["defaultProvider"].Value;
                    }
                    //Iterate through the nodes looking for configuration providers
                    foreach (XmlNode node in nodes)
                    {
                        foreach (XmlNode child in node)
                        {
                            if (child is XmlElement)
                            {
                                switch (child.Name.ToUpperInvariant())
                                {
                                    case "ADD":
                                        //Create new namevalueCollection with parameters from the xml node
                                        NameValueCollection config = new NameValueCollection();
                                        // Attribute names are lower-cased and the first one wins,
                                        // which keeps keys case-insensitive like the name and type
                                        // lookups below.
                                        foreach (XmlAttribute att in child.Attributes)
                                        {
                                            if (config[att.Name.ToLowerInvariant()] == null) config.Add(att.Name.ToLowerInvariant(), att.Value);
                                        }
                                        //Get the name, type and remove from namevaluecollection
                                        string name = config["name"];
                                        string type = config["type"];
                                        // An add without a non-empty name and type aborts the
                                        // whole read rather than skipping the entry.
                                        if (name == null || type == null || name == "" || type == "")
                                        {
                                            throw new Exception("Configuration Provider is not properly configured -- name or type is null or empty");
                                        }
                                        // Whatever remains, such as description, is handed to the
                                        // provider's Initialize.
                                        config.Remove("name");
                                        config.Remove("type");

                                        //Add this to providers array
                                        providers.Add(new ProviderInfo(name, type, config));

                                        break;
                                    case "REMOVE":
                                        // A remove with a missing or empty name is ignored.
                                        string remName = null;
                                        if (child.Attributes["name"] != null)
                                        {
                                            remName = child.Attributes["name"].Value;
                                        }
                                        //Remove it from the providers array
                                        if (remName != null && remName != string.Empty)
                                        {
                                            //Find the name in the array and remove it
                                            ProviderInfo foundinfo = null;
                                            foreach (ProviderInfo info in providers)
                                            {

                                                // Only the first provider with this name, compared
                                                // case-insensitively, is removed. Duplicates left by
                                                // repeated adds stay in the list.
                                                if (info.Name.ToUpperInvariant() == remName.ToUpperInvariant())
                                                {
                                                    foundinfo = info;
                                                    break;
                                                }
                                            }
                                            if (foundinfo != null)
                                            {
                                                providers.Remove(foundinfo);
                                            }
                                        }
                                        break;
                                    case "CLEAR":
                                        // Clears all entries found so far
                                        providers.Clear();
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            foreach (ProviderInfo info in providers)
            {
                // There is no break, so with duplicate names the last match becomes the default.
                // Both names are trimmed first, e.g. " RsaProv " matches "rsaprov".
                if (info.Name.Trim().ToUpperInvariant() == defaultProviderName.Trim().ToUpperInvariant())
                {
                    DefaultProvider = info;
                           
                }
            }
            return providers;
        }


        /// <summary>
        /// Creates a new providers based on the current properties and returns it
        /// </summary>
        /// <returns>The protection provider created</returns>
        public ProtectedConfigurationProvider Create()
        {
            // Type.GetType with throwOnError true throws when the type name cannot be resolved.
            // The type also needs a public parameterless constructor.
            ProtectedConfigurationProvider provider = (ProtectedConfigurationProvider)System.Type.GetType(Type, true).GetConstructor(System.Type.EmptyTypes).Invoke(null);
            // Configuration no longer holds name or type, because GetProviders removed them.
            provider.Initialize(Name, Configuration);
            return provider;
        }

        /// <summary>
        /// Used to populate combo box items with names
        /// </summary>
        /// <returns>name of the provider</returns>
        public override string ToString()
        {
            return name;
        }
    }
}
