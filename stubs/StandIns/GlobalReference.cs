// Stand-in for the hosts' data source and global reference services (Core.Api.DataSource,
// Core.Api.GlobalReference): an in-memory table of objects under names.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Core.Api.DataSource
{
    public interface IDataSourceValue
    {
        string Name { get; }

        Type DataType { get; }
    }
}

namespace Core.Api.GlobalReference
{
    public interface IGlobalReferenceService
    {
        T[] GetObjects<T>(string name, bool recursive);

        T GetObject<T>(string name);
    }

    /// <summary>
    /// Holds objects under names; a name "A.B" lies under "A", which a recursive lookup of "A"
    /// includes.
    /// </summary>
    public sealed class GlobalReferenceService : IGlobalReferenceService
    {
        private readonly List<KeyValuePair<string, object>> m_Objects = new List<KeyValuePair<string, object>>();

        public void Add(string name, object value)
        {
            m_Objects.Add(new KeyValuePair<string, object>(name, value));
        }

        public T[] GetObjects<T>(string name, bool recursive)
        {
            return m_Objects
                .Where(entry => entry.Key == name || (recursive && entry.Key.StartsWith(name + ".", StringComparison.Ordinal)))
                .Select(entry => entry.Value)
                .OfType<T>()
                .ToArray();
        }

        public T GetObject<T>(string name)
        {
            return GetObjects<T>(name, false).FirstOrDefault();
        }
    }
}
