// Stand-in for the DynamicProperty library, written from the project's calls: a tree of named string properties.
using System;
using System.Collections;
using System.Collections.Generic;

namespace DynamicProperty
{
    /// <summary>
    /// Named properties in insertion order. Reading a name that is not there adds an empty property under it, so
    /// chains such as <c>sp["A"].ExtendedProperties["B"].Value = "x"</c> build the tree as they go.
    /// </summary>
    public class SmartProperty : IEnumerable<DataProperty>
    {
        private readonly List<DataProperty> _properties = new List<DataProperty>();
        private readonly Dictionary<string, DataProperty> _byName = new Dictionary<string, DataProperty>();

        public DataProperty this[string name]
        {
            get
            {
                if (name == null) throw new ArgumentNullException(nameof(name));
                if (!_byName.TryGetValue(name, out var property))
                {
                    property = new DataProperty(name);
                    _byName.Add(name, property);
                    _properties.Add(property);
                }
                return property;
            }
        }

        public IEnumerable<DataProperty> Properties => _properties;

        public IEnumerator<DataProperty> GetEnumerator() => _properties.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>One named property: a string value and its own child properties.</summary>
    public class DataProperty
    {
        private SmartProperty _extendedProperties;

        internal DataProperty(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public string Value { get; set; }

        /// <summary>The child properties; created empty on first read.</summary>
        public SmartProperty ExtendedProperties
        {
            get => _extendedProperties ?? (_extendedProperties = new SmartProperty());
            set => _extendedProperties = value;
        }
    }
}
