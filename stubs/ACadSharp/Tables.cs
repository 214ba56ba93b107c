// STAND-IN for the ACadSharp package (not served here): the symbol tables RSXP's Core/DwgWriter.cs uses.
using System;
using System.Collections;
using System.Collections.Generic;
using ACadSharp.Entities;
using CSMath;

namespace ACadSharp.Tables
{
    public abstract class TableEntry
    {
        protected TableEntry(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class Layer : TableEntry
    {
        public Layer(string name) : base(name) { }
        public Color Color { get; set; }
    }

    public sealed class TextStyle : TableEntry
    {
        public TextStyle(string name) : base(name) { }
        public string Filename { get; set; }
    }

    public sealed class AppId : TableEntry
    {
        public AppId(string name) : base(name) { }
    }

    public sealed class UCS : TableEntry
    {
        public UCS(string name) : base(name) { }
        public XYZ Origin { get; set; }
        public XYZ XAxis { get; set; }
        public XYZ YAxis { get; set; }
    }

    public sealed class BlockRecord : TableEntry
    {
        public BlockRecord(string name) : base(name) { }
        public bool IsExplodable { get; set; }
        public List<Entity> Entities { get; } = new List<Entity>();
    }
}

namespace ACadSharp.Tables.Collections
{
    /// <summary>Entries by name, case-insensitive as in AutoCAD.</summary>
    public sealed class Table<T> : IEnumerable<T> where T : TableEntry
    {
        readonly List<T> _entries = new List<T>();
        readonly Dictionary<string, T> _byName = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public void Add(T entry)
        {
            if (_byName.ContainsKey(entry.Name))
                throw new ArgumentException("An entry named " + entry.Name + " is already in the table.");
            _byName[entry.Name] = entry;
            _entries.Add(entry);
        }

        /// <summary>Adds the entry unless one of that name is there; returns the entry kept.</summary>
        public T TryAdd(T entry)
        {
            if (_byName.TryGetValue(entry.Name, out var kept)) return kept;
            Add(entry);
            return entry;
        }

        public IEnumerator<T> GetEnumerator() => _entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
