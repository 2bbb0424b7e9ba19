// Replacement of Microsoft's IIS administration library (Microsoft.Web.Administration), written for
// IIS7Tool: the application pools in applicationHost.config.
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XElement applicationPools) : base(applicationPools, "add", "name", e => new ApplicationPool(e))
        {
        }

        public ApplicationPool Add(string name)
        {
            return Add(new XElement("add", new XAttribute("name", name)));
        }
    }

    public class ApplicationPool : ConfigurationElement
    {
        internal ApplicationPool(XElement element) : base(element)
        {
        }

        /// <summary>
        /// This stub has setters only, as do the other pool and process-model properties below; in
        /// Microsoft.Web.Administration these properties can also be read.
        /// </summary>
        public string ManagedRuntimeVersion
        {
            set { this["managedRuntimeVersion"] = value; }
        }

        public bool Enable32BitAppOnWin64
        {
            set { this["enable32BitAppOnWin64"] = value; }
        }

        public ManagedPipelineMode ManagedPipelineMode
        {
            set { this["managedPipelineMode"] = value; }
        }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(Child(Element, "processModel")); }
        }
    }

    public class ApplicationPoolProcessModel : ConfigurationElement
    {
        internal ApplicationPoolProcessModel(XElement element) : base(element)
        {
        }

        public ProcessModelIdentityType IdentityType
        {
            set { this["identityType"] = value; }
        }
    }
}
