// Stand-in for the maker's shared configuration library, holding only the members the program calls.
// It reads EPBatchFacility.xml: one <password key="..." user="...">password</password> element per login.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ElredorEPLibrary {

    public class ConfigurationManager {
        private XDocument configuration;

        public static ConfigurationManager Instance { get; } = new ConfigurationManager();

        public void Initialize(string path) {
            configuration = XDocument.Parse(File.ReadAllText(path));
        }

        public string PasswordForKey(string key, string user) {
            XElement entry = configuration.Root.Elements("password").FirstOrDefault(
                e => (string)e.Attribute("key") == key && (string)e.Attribute("user") == user);
            if (entry == null) {
                throw new ArgumentException(string.Format(
                    "No password for key '{0}' and user '{1}' in the configuration", key, user));
            }
            return entry.Value;
        }
    }
}
