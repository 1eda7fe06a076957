// Reads (and writes) the database connection string of the programs' config file.
using System.Data.SqlClient;
using System.IO;
using System.Xml.Linq;

namespace FenraTor.Infrastructure.Support
{
    /// <summary>
    /// The config file is an application .config: configuration/connectionStrings/add with the name
    /// "FenraTor", the entry the DAL's SkatingDbContext reads by default.
    /// </summary>
    public static class CSInitializer
    {
        public const string ConnectionName = "FenraTor";

        /// <summary>
        /// True when the file holds a FenraTor connection string that parses and names a server.
        /// A missing or unreadable file counts as no connection string.
        /// </summary>
        public static bool HasValidConnectionString(string configFile)
        {
            try
            {
                var connectionString = Load(configFile);
                return !string.IsNullOrWhiteSpace(connectionString) &&
                       !string.IsNullOrWhiteSpace(new SqlConnectionStringBuilder(connectionString).DataSource);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or
                                                  System.Xml.XmlException or ArgumentException or FormatException or KeyNotFoundException)
            {
                return false;
            }
        }

        /// <summary>The FenraTor connection string, or null when the file or the entry is missing.</summary>
        public static string Load(string configFile)
        {
            if (string.IsNullOrEmpty(configFile) || !File.Exists(configFile))
                return null;
            return FindEntry(XDocument.Load(configFile))?.Attribute("connectionString")?.Value;
        }

        /// <summary>Writes the connection string into the file, keeping its other content; creates the file when missing.</summary>
        public static void Save(string configFile, string connectionString)
        {
            var document = File.Exists(configFile) ? XDocument.Load(configFile) : new XDocument(new XElement("configuration"));
            var entry = FindEntry(document);
            if (entry == null)
            {
                var section = document.Root!.Element("connectionStrings");
                if (section == null) document.Root.AddFirst(section = new XElement("connectionStrings"));
                section.Add(entry = new XElement("add", new XAttribute("name", ConnectionName)));
            }
            entry.SetAttributeValue("connectionString", connectionString);
            entry.SetAttributeValue("providerName", "System.Data.SqlClient");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(configFile))!);
            document.Save(configFile);
        }

        private static XElement FindEntry(XDocument document) =>
            document.Root?.Element("connectionStrings")?.Elements("add")
                .FirstOrDefault(x => (string)x.Attribute("name") == ConnectionName);
    }
}
