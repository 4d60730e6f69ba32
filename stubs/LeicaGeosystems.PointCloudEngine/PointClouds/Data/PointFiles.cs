// Stand-in for the point cloud engine (not available here): its own file formats and the plain-text scan reader, written from the callers' needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Tuples;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Data
{
    /// <summary>
    /// .pci: "PCI1", field table (name, type), record count, bounds (min xyz, max xyz), packed records.
    /// .pcit: "PCIT", the base cloud's path, then as .pci (the extension columns of the base cloud's records).
    /// .pcix: text, "PCIX" then one member path a line (base cloud, then its extensions; columns joined).
    /// .pcg: XML pointCloudGroup/pointClouds/pointCloud/location (+ optional transform, 16 numbers, column-major).
    /// </summary>
    internal static class PointFiles
    {
        internal static string PathOf(Identifier location)
        {
            var id = location.ToString();
            return id.StartsWith("file:///", StringComparison.OrdinalIgnoreCase) ? id.Substring(8) : id;
        }

        internal static bool Is(string path, string extension) { return path.EndsWith(extension, StringComparison.OrdinalIgnoreCase); }

        internal static PointContainer Open(string path)
        {
            var full = Path.GetFullPath(path);
            if (Is(full, ".pcg"))
            {
                return OpenGroup(full);
            }
            if (Is(full, ".pcix"))
            {
                var members = File.ReadAllLines(full).Skip(1).Where(l => l.Length > 0).Select(l => Open(Resolve(full, l))).ToList();
                return new PointContainer(Identifier.FromFile(full), () => Join(members)) { Members = members };
            }
            if (Is(full, ".pci") || Is(full, ".pcit"))
            {
                if (!File.Exists(full))
                {
                    throw new FileNotFoundException("No point cloud at " + full, full);
                }
                return new PointContainer(Identifier.FromFile(full), () => ReadPci(full)) { Save = c => WritePci(full, c.Table, BaseOf(full)) };
            }
            return new PointContainer(Identifier.FromFile(full), () => ReadText(full));
        }

        private static string Resolve(string referrer, string path)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(referrer), path.Replace('\\', Path.DirectorySeparatorChar)));
        }

        private static string BaseOf(string pcit)
        {
            if (!Is(pcit, ".pcit"))
            {
                return null;
            }
            using (var reader = new BinaryReader(File.OpenRead(pcit)))
            {
                reader.ReadChars(4);
                return reader.ReadString();
            }
        }

        internal static void WritePci(string path, PointTable table, string basePath)
        {
            var fields = table.Type.Fields;
            var location = table.LocationOffset;
            var bounds = new double[6];
            for (long row = 0; location >= 0 && row < table.Count; row++)
            {
                for (var axis = 0; axis < 3; axis++)
                {
                    var value = table.Coordinate(row, location, axis);
                    bounds[axis] = row == 0 ? value : Math.Min(bounds[axis], value);
                    bounds[axis + 3] = row == 0 ? value : Math.Max(bounds[axis + 3], value);
                }
            }
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write((basePath == null ? "PCI1" : "PCIT").ToCharArray());
                if (basePath != null)
                {
                    writer.Write(basePath);
                }
                writer.Write(fields.Count);
                foreach (var field in fields)
                {
                    writer.Write(field.Name.Id);
                    writer.Write(field.Type.DotNetType.FullName);
                }
                writer.Write(table.Count);
                Array.ForEach(bounds, writer.Write);
                writer.Write(table.Data);
            }
        }

        private static PointTable ReadPci(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path)))
            {
                var magic = new string(reader.ReadChars(4));
                if (magic == "PCIT")
                {
                    reader.ReadString();
                }
                else if (magic != "PCI1")
                {
                    throw new InvalidDataException("Not a point cloud file: " + path);
                }
                var fields = new List<FieldDescription>();
                for (var i = reader.ReadInt32(); i > 0; i--)
                {
                    fields.Add(Field(reader.ReadString(), reader.ReadString()));
                }
                var table = new PointTable(fields, null);
                var count = reader.ReadInt64();
                reader.ReadBytes(6 * sizeof(double));
                return new PointTable(fields, reader.ReadBytes((int)(count * table.RecordSize)));
            }
        }

        /// <summary>The field of that name: a well-known one, or one of the type (an enumeration with 0..255 as the project makes them).</summary>
        private static FieldDescription Field(string name, string typeName)
        {
            var known = new[] { WellKnownFields.Location3DProperty, WellKnownFields.IntensityProperty, WellKnownFields.ColorProperty }.FirstOrDefault(f => f.Name.Id == name);
            if (known != null)
            {
                return known;
            }
            var type = TypeInfoFactory.GetTypeInfo(Type.GetType(typeName) ?? typeof(ApiEnum).Assembly.GetType(typeName, true));
            if (type.DotNetType == typeof(ApiEnum))
            {
                type.MaxValue = 255;
            }
            return new FieldDescription(new Identifier(name), type, false);
        }

        /// <summary>A scan as text lines "x y z [intensity [r g b]]"; lines that are not numbers (headers) are skipped.</summary>
        private static PointTable ReadText(string path)
        {
            var rows = new List<double[]>();
            foreach (var line in File.ReadLines(path))
            {
                var parts = line.Split(new[] { ' ', '\t', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                double value;
                var numbers = parts.TakeWhile(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                                   .Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToArray();
                if (numbers.Length >= 3)
                {
                    rows.Add(numbers);
                }
            }
            var columns = rows.Count == 0 ? 3 : rows.Min(r => r.Length);
            var fields = new List<FieldDescription> { WellKnownFields.Location3DProperty };
            if (columns >= 4)
            {
                fields.Add(WellKnownFields.IntensityProperty);
            }
            if (columns >= 7)
            {
                fields.Add(WellKnownFields.ColorProperty);
            }
            var table = new PointTable(fields, null);
            var data = new byte[rows.Count * table.RecordSize];
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                var offset = i * table.RecordSize;
                for (var axis = 0; axis < 3; axis++)
                {
                    BitConverter.GetBytes(r[axis]).CopyTo(data, offset + 8 * axis);
                }
                if (columns >= 4)
                {
                    PointTable.WriteInteger(data, offset + 24, 2, (long)Math.Round(r[3]));
                }
                if (columns >= 7)
                {
                    for (var c = 0; c < 3; c++)
                    {
                        data[offset + 26 + c] = (byte)Math.Max(0, Math.Min(255, Math.Round(r[4 + c])));
                    }
                }
            }
            return new PointTable(fields, data);
        }

        /// <summary>The columns of the members side by side, record by record (members must have the same count).</summary>
        private static PointTable Join(IList<PointContainer> members)
        {
            var tables = members.Select(m => m.Table).ToList();
            if (tables.Any(t => t.Count != tables[0].Count))
            {
                throw new InvalidDataException("The members of an augmented point cloud differ in their record counts.");
            }
            var fields = tables.SelectMany(t => t.Type.Fields).ToList();
            var joined = new PointTable(fields, null);
            var data = new byte[tables[0].Count * joined.RecordSize];
            for (long row = 0; row < tables[0].Count; row++)
            {
                var target = (int)(row * joined.RecordSize);
                foreach (var t in tables)
                {
                    Buffer.BlockCopy(t.Data, (int)(row * t.RecordSize), data, target, t.RecordSize);
                    target += t.RecordSize;
                }
            }
            return new PointTable(fields, data);
        }

        internal static void WriteGroup(string path, IEnumerable<KeyValuePair<string, double[]>> members)
        {
            new XDocument(new XElement("pointCloudGroup", new XElement("pointClouds", members.Select(m =>
                new XElement("pointCloud", new XElement("location", m.Key),
                    m.Value == null ? null : new XElement("transform", string.Join(" ", m.Value.Select(v => v.ToString("R", CultureInfo.InvariantCulture))))))))).Save(path);
        }

        /// <summary>The members' records one after another, with the group's fields (the first member's), locations moved by each member's transform.</summary>
        private static PointContainer OpenGroup(string path)
        {
            var document = XDocument.Load(path);
            var members = document.Elements("pointCloudGroup").Elements("pointClouds").Elements("pointCloud").Select(e => new
            {
                Cloud = Open(Resolve(path, e.Element("location").Value)),
                Transform = e.Element("transform") == null ? null : e.Element("transform").Value.Split(' ').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray()
            }).ToList();
            return new PointContainer(Identifier.FromFile(path), () =>
            {
                var fields = members[0].Cloud.Table.Type.Fields;
                var parts = members.Select(m => m.Cloud.Table.Select(fields, m.Cloud.Table.AllRows())).ToList();
                var data = new byte[parts.Sum(p => p.Data.Length)];
                var group = new PointTable(fields, data);
                var location = group.LocationOffset;
                long start = 0;
                for (var i = 0; i < parts.Count; i++)
                {
                    Buffer.BlockCopy(parts[i].Data, 0, data, (int)(start * group.RecordSize), parts[i].Data.Length);
                    var m = members[i].Transform;
                    for (var row = start; m != null && location >= 0 && row < start + parts[i].Count; row++)
                    {
                        double x = group.Coordinate(row, location, 0), y = group.Coordinate(row, location, 1), z = group.Coordinate(row, location, 2);
                        var offset = (int)(row * group.RecordSize) + location;
                        BitConverter.GetBytes(m[0] * x + m[4] * y + m[8] * z + m[12]).CopyTo(data, offset);
                        BitConverter.GetBytes(m[1] * x + m[5] * y + m[9] * z + m[13]).CopyTo(data, offset + 8);
                        BitConverter.GetBytes(m[2] * x + m[6] * y + m[10] * z + m[14]).CopyTo(data, offset + 16);
                    }
                    start += parts[i].Count;
                }
                return group;
            });
        }
    }
}
