// Stand-in for the point cloud engine (not available here): start-up of the engine's services, written from its callers.
using System;
using System.Collections.Generic;
using System.Configuration;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.DataManagement;

namespace LeicaGeosystems.ApiFramework.Servers
{
    /// <summary>
    /// Loads the data-management services that the configuration lists, e.g.
    /// <code>
    /// &lt;configSections&gt;&lt;section name="pointCloudEngine" type="LeicaGeosystems.ApiFramework.Servers.ServicesSection, LeicaGeosystems.PointCloudEngine"/&gt;&lt;/configSections&gt;
    /// &lt;pointCloudEngine&gt;&lt;services&gt;&lt;add id="las" type="Taldavex.PointCloudEngine.Codecs.Las.Service, Taldavex.PointCloudEngine.Codecs.Las"/&gt;&lt;/services&gt;&lt;/pointCloudEngine&gt;
    /// </code>
    /// Each type is built with (Identifier id, ConfigurationElement element).
    /// </summary>
    public static class LeicaServices
    {
        private static readonly List<IRDataManagementService> SServices = new List<IRDataManagementService>();

        internal static IList<IRDataManagementService> Services
        {
            get { lock (SServices) return SServices.ToArray(); }
        }

        public static void Initialize(Configuration configuration)
        {
            var section = configuration.GetSection("pointCloudEngine") as ServicesSection;
            lock (SServices)
            {
                SServices.Clear();
                if (section == null)
                {
                    return;
                }
                foreach (ServiceElement element in section.Services)
                {
                    var type = Type.GetType(element.Type, true);
                    SServices.Add((IRDataManagementService)Activator.CreateInstance(type, new Identifier(element.Id), element));
                }
            }
        }

        public static void Terminate()
        {
            lock (SServices) SServices.Clear();
        }
    }

    public class ServicesSection : ConfigurationSection
    {
        [ConfigurationProperty("services")]
        [ConfigurationCollection(typeof(ServiceElement))]
        public ServiceCollection Services { get { return (ServiceCollection)this["services"]; } }
    }

    public class ServiceCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement() { return new ServiceElement(); }
        protected override object GetElementKey(ConfigurationElement element) { return ((ServiceElement)element).Id; }
    }

    public class ServiceElement : ConfigurationElement
    {
        [ConfigurationProperty("id", IsRequired = true, IsKey = true)]
        public string Id { get { return (string)this["id"]; } }

        [ConfigurationProperty("type", IsRequired = true)]
        public string Type { get { return (string)this["type"]; } }
    }
}
