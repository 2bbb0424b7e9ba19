// Replacement of Microsoft's IIS administration library (Microsoft.Web.Administration), written for
// IIS7Tool: it reads and writes IIS's applicationHost.config itself, in IIS's own layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    /// <summary>
    /// Loads %windir%\system32\inetsrv\config\applicationHost.config into one document that every
    /// collection and Configuration of this manager works on; CommitChanges saves it.
    /// </summary>
    public class ServerManager : IDisposable
    {
        readonly string _configFile;
        readonly XDocument _document;

        public ServerManager()
        {
            _configFile = Path.Combine(Environment.GetEnvironmentVariable("windir"), "system32", "inetsrv", "config", "applicationHost.config");
            _document = XDocument.Load(_configFile);
        }

        public ConfigurationElementCollectionBase<Site> Sites
        {
            get { return new ConfigurationElementCollectionBase<Site>(ApplicationHostElement("sites"), "site", "name", e => new Site(e)); }
        }

        public ApplicationPoolCollection ApplicationPools
        {
            get { return new ApplicationPoolCollection(ApplicationHostElement("applicationPools")); }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(_document.Root);
        }

        public void CommitChanges()
        {
            _document.Save(_configFile);
        }

        public void Dispose()
        {
        }

        XElement ApplicationHostElement(string name)
        {
            return ConfigurationElement.Child(ConfigurationElement.Child(_document.Root, "system.applicationHost"), name);
        }
    }

    /// <summary>
    /// The &lt;location path="..."&gt; sections of applicationHost.config.
    /// </summary>
    public class Configuration
    {
        readonly XElement _root;

        internal Configuration(XElement root)
        {
            _root = root;
        }

        // The section inside the location of that path; the location and the section are added
        // where missing.
        public ConfigurationSection GetSection(string sectionPath, string locationPath)
        {
            XElement section = Locations(locationPath).FirstOrDefault();

            if (section == null)
            {
                section = new XElement("location", new XAttribute("path", locationPath));
                _root.Add(section);
            }

            foreach (string name in sectionPath.Split('/'))
            {
                section = ConfigurationElement.Child(section, name);
            }

            return new ConfigurationSection(section);
        }

        public void RemoveLocationPath(string locationPath)
        {
            Locations(locationPath).Remove();
        }

        IEnumerable<XElement> Locations(string locationPath)
        {
            return _root.Elements("location").Where(l => string.Equals((string)l.Attribute("path"), locationPath, StringComparison.OrdinalIgnoreCase));
        }
    }
}
