// Replacement of Microsoft's IIS administration library (Microsoft.Web.Administration), written for
// IIS7Tool: sites, their applications and bindings in applicationHost.config.
using System.Globalization;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Site : ConfigurationElement
    {
        internal Site(XElement element) : base(element)
        {
        }

        public string Name
        {
            // The name is read-only in this stub, while the library's Site.Name also has a setter.
            get { return (string)this["name"]; }
        }

        public ApplicationCollection Applications
        {
            get { return new ApplicationCollection(Element); }
        }

        public ConfigurationElementCollectionBase<Binding> Bindings
        {
            get { return new ConfigurationElementCollectionBase<Binding>(Child(Element, "bindings"), "binding", "bindingInformation", e => new Binding(e)); }
        }
    }

    public class ApplicationCollection : ConfigurationElementCollectionBase<Application>
    {
        internal ApplicationCollection(XElement site) : base(site, "application", "path", e => new Application(e))
        {
        }

        // The application gets its root virtual directory in that folder.
        public Application Add(string path, string physicalPath)
        {
            return Add(new XElement("application", new XAttribute("path", path),
                                    new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath))));
        }
    }

    public class Application : ConfigurationElement
    {
        internal Application(XElement element) : base(element)
        {
        }

        public string Path
        {
            get { return (string)this["path"]; }
        }

        /// <summary>
        /// This property is set-only here; the library's Application.ApplicationPoolName can also
        /// be read.
        /// </summary>
        public string ApplicationPoolName
        {
            set { this["applicationPool"] = value; }
        }

        public ConfigurationElementCollectionBase<VirtualDirectory> VirtualDirectories
        {
            get { return new ConfigurationElementCollectionBase<VirtualDirectory>(Element, "virtualDirectory", "path", e => new VirtualDirectory(e)); }
        }
    }

    public class VirtualDirectory : ConfigurationElement
    {
        internal VirtualDirectory(XElement element) : base(element)
        {
        }

        public string PhysicalPath
        {
            get { return (string)this["physicalPath"]; }
        }
    }

    public class Binding : ConfigurationElement
    {
        internal Binding(XElement element) : base(element)
        {
        }

        public string Protocol
        {
            get { return (string)this["protocol"]; }
        }

        // bindingInformation is "address:port:host"; the address is "*" for any, and an IPv6
        // address stands in brackets.
        public IPEndPoint EndPoint
        {
            get
            {
                string information = (string)this["bindingInformation"];
                int hostColon = information.LastIndexOf(':');
                int portColon = information.LastIndexOf(':', hostColon - 1);
                string address = information.Substring(0, portColon).Trim('[', ']');
                int port = int.Parse(information.Substring(portColon + 1, hostColon - portColon - 1), CultureInfo.InvariantCulture);

                return new IPEndPoint(address == "*" ? IPAddress.Any : IPAddress.Parse(address), port);
            }
        }
    }
}
