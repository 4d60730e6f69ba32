// Stand-in for the point cloud engine (not available here), written from its callers: a name or location.
using System;
using System.IO;

namespace LeicaGeosystems.ApiFramework.Core
{
    public sealed class Identifier : IEquatable<Identifier>
    {
        public Identifier(string id) { Id = id ?? throw new ArgumentNullException("id"); }

        public string Id { get; }

        /// <summary>A file location: "file:///" followed by the full path.</summary>
        public static Identifier FromFile(string path) { return new Identifier("file:///" + Path.GetFullPath(path)); }

        public static implicit operator Identifier(string id) { return id == null ? null : new Identifier(id); }

        public bool Equals(Identifier other) { return other != null && other.Id == Id; }
        public override bool Equals(object obj) { return Equals(obj as Identifier); }
        public override int GetHashCode() { return Id.GetHashCode(); }
        public override string ToString() { return Id; }
    }
}
