// Stand-in for the point cloud engine (not available here), written from its callers: service descriptions and location matching.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.DataManagement;

namespace LeicaGeosystems.ApiFramework.Services
{
    public class NVImplementationType
    {
        public Identifier ImplementationTypeName { get; set; }
    }

    public class NVImplementationIdentifier
    {
        public Identifier ImplementationTypeName { get; set; }
        public Identifier ImplementationVersion { get; set; }
    }

    public class NVRemotableServiceDescription : ICloneable
    {
        public Identifier UniqueId { get; set; }
        public string Description { get; set; }
        public NVImplementationIdentifier Implementation { get; set; }

        public object Clone() { return MemberwiseClone(); }
    }

    public static class ServiceStringMatcher
    {
        /// <summary>
        /// True when the location matches one of the templates ("**/" any folders, "*" and "?" within a
        /// name) and, if extensions are given, its extension is one of them (case ignored).
        /// </summary>
        public static bool IsLocationMatch(Identifier location, ICollection<Identifier> templates, ICollection<Identifier> extensions)
        {
            string text = location.ToString();
            if (!templates.Any(t => Regex.IsMatch(text, "^" + Regex.Escape(t.ToString()).Replace(@"\*\*/", "(.*/)?").Replace(@"\*\*", ".*")
                                                            .Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$", RegexOptions.IgnoreCase)))
                return false;
            if (extensions == null || extensions.Count == 0) return true;
            int dot = text.LastIndexOf('.');
            string extension = dot < text.LastIndexOf('/') ? "" : text.Substring(dot + 1);
            return extensions.Any(e => string.Equals(e.ToString().TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>True when a readable format of the service matches the location.</summary>
        public static bool IsComponentReadMatch(Identifier location, NVDataManagementServiceDescription description)
        {
            return description.ReadableFormats.SelectMany(f => f.SupportedVersions).Any(v => IsLocationMatch(location, v.LocationTemplates, v.Extensions));
        }
    }
}
