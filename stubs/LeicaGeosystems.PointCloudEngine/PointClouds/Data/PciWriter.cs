// Stand-in for the point cloud engine (not available here): the writer of its own .pci files, written from its callers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LeicaGeosystems.ApiFramework.Core;
using LeicaGeosystems.ApiFramework.Core.Utilities;
using LeicaGeosystems.ApiFramework.Core.Utilities.ServerSide;
using LeicaGeosystems.ApiFramework.Properties.MutableTypes;

namespace LeicaGeosystems.PointCloudEngine.PointClouds.Data
{
    /// <summary>SetTypes, Begin, records (items, packed bytes or one buffer per field), End: writes the records of the source type to a .pci file.</summary>
    internal class PciWriter : IRPropertyWriter
    {
        private readonly string _path;
        private readonly MemoryStream _records = new MemoryStream();
        private TypeInfo _type;
        private bool _started;

        internal PciWriter(string path)
        {
            _path = Path.GetFullPath(path);
            Location = Identifier.FromFile(_path);
        }

        public Identifier Location { get; private set; }

        public TypeInfo InputType { get { return (TypeInfo)_type.Clone(); } }

        public NVStoredType StoredType { get { return new NVStoredType { RequiredFields = _type.Fields.ToList(), KnownOptionalFields = new List<FieldDescription>() }; } }

        public TypeInfo SetTypes(TypeInfo sourceType, ICollection<FieldDescription> requiredFields, ICollection<FieldDescription> optionalFields, NVPrimitiveNamedValues defaultValue)
        {
            if (_started)
            {
                throw new InvalidOperationException("Types can only be set before Begin.");
            }
            if (requiredFields != null && requiredFields.Any(f => !sourceType.Fields.Contains(f)))
            {
                throw new ArgumentException("The source type lacks a required field.", "requiredFields");
            }
            _type = (TypeInfo)sourceType.Clone();
            return InputType;
        }

        public void SetOptions(NVNamedValues options) { }

        public void Begin()
        {
            if (_type == null)
            {
                throw new InvalidOperationException("SetTypes must come before Begin.");
            }
            _started = true;
        }

        public void AddItem(IAnyProperty toAdd) { Add(toAdd.GetNamedValues()); }

        public void AddItems(IEnumerable toAdd)
        {
            foreach (INamedValues item in toAdd)
            {
                Add(item);
            }
        }

        private void Add(INamedValues item)
        {
            for (var i = 0; i < _type.Fields.Count; i++)
            {
                var bytes = PointTable.Pack(_type.Fields[i].Type, item.GetValueByIndex(item.GetIndexByName(_type.Fields[i].Name)));
                StreamItems(bytes, 0, bytes.Length);
            }
        }

        public void StreamItems(byte[] buffer, int offset, int count)
        {
            if (!_started)
            {
                throw new InvalidOperationException("Begin must come before the records.");
            }
            _records.Write(buffer, offset, count);
        }

        public void StreamFields(IList<FieldBuffer> fieldBuffers, int count)
        {
            var sizes = _type.Fields.Select(f => f.Type.GetBytePackingSize()).ToArray();
            var record = new byte[sizes.Sum()];
            for (var r = 0; r < count; r++)
            {
                for (int f = 0, at = 0; f < sizes.Length; at += sizes[f], f++)
                {
                    Buffer.BlockCopy(fieldBuffers[f].Buffer, fieldBuffers[f].Offset + r * sizes[f], record, at, sizes[f]);
                }
                StreamItems(record, 0, record.Length);
            }
        }

        public IVProgressMonitor End()
        {
            if (!_started)
            {
                throw new InvalidOperationException("End can only come after Begin.");
            }
            var monitor = new BasicRemoteProgressMonitor();
            try
            {
                PointFiles.WritePci(_path, new PointTable(_type.Fields, _records.ToArray()), null);
                monitor.SetDone(PointFiles.Open(_path));
            }
            catch (Exception exception)
            {
                monitor.SetFailed(exception);
            }
            _started = false;
            return new LocalProgressMonitor(monitor);
        }

        public void Cancel() { _started = false; }

        public void Dispose() { _records.Dispose(); }
    }
}
