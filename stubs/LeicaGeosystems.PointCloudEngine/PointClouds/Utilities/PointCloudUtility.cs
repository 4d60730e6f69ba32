// Stand-in for the point cloud engine (not available here): the entry points on point clouds, written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;
using LeicaGeosystems.ApiFramework.DataManagement;
using LeicaGeosystems.ApiFramework.Properties;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;
using LeicaGeosystems.ApiFramework.Properties.Queries;
using LeicaGeosystems.ApiFramework.Properties.Queries.Utilities;
using LeicaGeosystems.ApiFramework.Properties.Utilities;
using LeicaGeosystems.ApiFramework.Servers;
using LeicaGeosystems.ApiFramework.Tuples;
using LeicaGeosystems.Exceptions;
using LeicaGeosystems.PointCloudEngine.PointClouds.Data;
using LeicaGeosystems.PointCloudEngine.PointClouds.Queries.Utilities;
using LeicaGeosystems.PointCloudEngine.PointClouds.Visualization;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Utilities
{
    /// <summary>
    /// Opens, queries, writes and combines point clouds. Own formats: .pci, .pcit (extension columns), .pcix
    /// (cloud plus extensions), .pcg (group); other formats go to the data-management services that
    /// LeicaServices.Initialize loaded (e.g. .las), and failing those are read as text lines "x y z [i [r g b]]".
    /// </summary>
    public static class PointCloudUtility
    {
        private static readonly string[] SOwnFormats = { "pci", "pcix", "pcg" };
        private static readonly string[] STextFormats = { "xyz", "yxz", "asc", "sdb", "e57", "geo", "gdm" };

        public static IRProperties3D Open(string location) { return Open(location, null); }

        public static IRProperties3D Open(string location, NVElementaryNamedValuesEx hints)
        {
            var id = Identifier.FromFile(location);
            if (!OwnFormat(location))
            {
                var service = LeicaServices.Services.FirstOrDefault(s => s.CanRead(id));
                if (service != null)
                {
                    return (IRProperties3D)service.Read(id, hints);
                }
                if (!File.Exists(location))
                {
                    throw new FileNotFoundException("No point cloud at " + location, location);
                }
            }
            var container = PointFiles.Open(location);
            _ = container.Table; // reads the records now, so that a broken file fails here
            return container;
        }

        private static bool OwnFormat(string location)
        {
            return new[] { ".pci", ".pcit", ".pcix", ".pcg" }.Any(e => PointFiles.Is(location, e));
        }

        private static IEnumerable<string> ServiceExtensions(bool writable)
        {
            return LeicaServices.Services.Select(s => s.RemotableServiceDescription).OfType<NVDataManagementServiceDescription>()
                                .SelectMany(d => (writable ? d.WritableFormats : d.ReadableFormats) ?? new NVPersistentFormatType[0])
                                .SelectMany(f => f.SupportedVersions).SelectMany(v => v.Extensions).Select(e => e.Id);
        }

        private static string Filter(string description, IEnumerable<string> extensions)
        {
            var patterns = string.Join(";", extensions.Distinct().Select(e => "*." + e));
            return description + " (" + patterns + ")|" + patterns;
        }

        public static string SupportedReadFileFormatsFilter()
        {
            return Filter("Point clouds", SOwnFormats.Concat(ServiceExtensions(false)).Concat(STextFormats));
        }

        /// <summary>The extension format (.pcit) a cloud of our .pci format can take for the extension type's columns; empty otherwise.</summary>
        public static string SupportedExtensionFileFormatsFilter(IRProperties3D pointCloud, TypeInfo extensionType)
        {
            return PointFiles.Is(PointFiles.PathOf(pointCloud.Location), ".pci") && extensionType.Fields.Count > 0 ? Filter("Point cloud extensions", new[] { "pcit" }) : string.Empty;
        }

        /// <summary>The augmented format (.pcix) that joins a .pci cloud with its .pcit extensions; empty otherwise.</summary>
        public static string SupportedAugmentedFileFormatsFilter(IList<IRPropertyContainer> containers)
        {
            var paths = containers.Select(c => PointFiles.PathOf(c.Location)).ToList();
            return paths.Count > 1 && PointFiles.Is(paths[0], ".pci") && paths.Skip(1).All(p => PointFiles.Is(p, ".pcit"))
                ? Filter("Augmented point clouds", new[] { "pcix" }) : string.Empty;
        }

        public static IVisualizationManager CreateVisualizationManager(IRProperties3D pointCloud)
        {
            return new VisualizationManager(PointContainer.Of(pointCloud));
        }

        public static IRQuery CreateVisualizationQuery(IRProperties3D pointCloud, PointCloudQueryConstraint constraint)
        {
            return CreateQuery(pointCloud, constraint);
        }

        /// <summary>A query for the locations of the records the constraint keeps.</summary>
        public static IRQuery CreateQuery(IRPropertyContainer container, PointCloudQueryConstraint constraint)
        {
            return CreateQuery(container, new FilterBooleanIntersection(), constraint, new[] { WellKnownFields.Location3DProperty });
        }

        /// <summary>A query for the given fields of the records both the filter and the constraint keep.</summary>
        public static IRQuery CreateQuery(IRPropertyContainer container, IFilterBuilder filter, PointCloudQueryConstraint constraint, IList<FieldDescription> fields)
        {
            return new PointQuery(PointContainer.Of(container), filter, constraint, fields.ToList());
        }

        public static NVRunningTranslation SaveAs(IRPropertyContainer container, IList<FieldDescription> fields, string location)
        {
            var table = PointContainer.Of(container).Table;
            return Write(table.Select(fields, table.AllRows()), location);
        }

        public static NVRunningTranslation SaveQueryAs(IRQuery query, string location)
        {
            return Write(((PointQuery)query).Run(), location);
        }

        private static NVRunningTranslation Write(PointTable table, string location)
        {
            using (var writer = CreateWriter(location, table.Type))
            {
                var type = writer.SetTypes(table.Type, table.Type.Fields.Take(1).ToList(), table.Type.Fields.Skip(1).ToList(), null);
                writer.Begin();
                writer.StreamItems(table.Data, 0, table.Data.Length);
                return new NVRunningTranslation { Monitor = writer.End(), BuilderType = type };
            }
        }

        /// <summary>A writer for the location: ours for .pci, else the first service that can write it.</summary>
        public static IRPropertyWriter CreateWriter(string location, TypeInfo sourceType)
        {
            if (PointFiles.Is(location, ".pci"))
            {
                return new PciWriter(location);
            }
            var id = Identifier.FromFile(location);
            foreach (var factory in LeicaServices.Services.OfType<IRPropertyWriterFactory>())
            {
                try
                {
                    return factory.CreatePropertyWriter(id);
                }
                catch (DataManagementException)
                {
                }
            }
            throw new DataManagementException("No service can write " + location);
        }

        /// <summary>A .pcit file holding the extension type's columns for every record of the base cloud, set to the defaults.</summary>
        public static IRMutablePropertyContainer CreateMutableExtension(string location, IRProperties3D baseCloud, TypeInfo extensionType, NVPrimitiveNamedValues defaultValues, NVNamedValues options)
        {
            var count = PointContainer.Of(baseCloud).Table.Count;
            var record = extensionType.Fields.SelectMany((f, i) => PointTable.Pack(f.Type, defaultValues.GetValueByIndex(i))).ToArray();
            var data = new byte[count * record.Length];
            for (long row = 0; row < count; row++)
            {
                Buffer.BlockCopy(record, 0, data, (int)(row * record.Length), record.Length);
            }
            PointFiles.WritePci(location, new PointTable(extensionType.Fields, data), PointFiles.PathOf(baseCloud.Location));
            return PointFiles.Open(location);
        }

        /// <summary>A .pcix file joining the members' columns (a cloud and its extensions).</summary>
        public static IRPropertyContainer CreateAugmentedPropertyContainer(string location, IList<NVAggregateMemberSpecification> members, NVElementaryNamedValues options)
        {
            File.WriteAllLines(location, new[] { "PCIX" }.Concat(members.Select(m => PointFiles.PathOf(m.Container.Location))));
            return (IRPropertyContainer)Open(location);
        }

        /// <summary>A .pcg group of the members, each with its transform (AggregatedProperties' TransformGeneral).</summary>
        public static IRProperties3D CreatePropertyContainerGroup(string location, IList<NVAggregateMemberSpecification> members, IList<FieldDescription> excludedProperties,
                                                                  IList<FieldDescription> aggregatedProperties, NVPrimitiveNamedValues defaultValues, NVNamedValues options)
        {
            var transform = WellKnownFields.TransformGeneral.Name;
            PointFiles.WriteGroup(location, members.Select(m => new KeyValuePair<string, double[]>(PointFiles.PathOf(m.Container.Location),
                m.AggregatedProperties != null && m.AggregatedProperties.HasNamedField(transform) ? ((NVTransform)m.AggregatedProperties.GetValueByName(transform)).ToMatrix() : null)));
            return Open(location);
        }
    }
}
