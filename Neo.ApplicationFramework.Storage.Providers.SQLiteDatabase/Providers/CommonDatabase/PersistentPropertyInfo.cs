using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Neo.ApplicationFramework.Storage.Common;

namespace Neo.ApplicationFramework.Storage.Providers.CommonDatabase
{
    /// <summary>
    /// A property of a storable item that is stored, with its persistence settings.
    /// </summary>
    public class PersistentPropertyInfo
    {
        public PersistentPropertyInfo(PropertyInfo propertyInfo, StoragePersistAttribute persist)
        {
            PropertyInfo = propertyInfo;
            IsCollection = persist == null;
            if (persist != null)
            {
                IsPrimaryKey = persist.PrimaryKey;
                IsAutoIncremented = persist.AutoIncrement;
                Index = persist.Index;
            }
        }

        public PropertyInfo PropertyInfo { get; private set; }

        /// <summary>
        /// The property holds storable child items.
        /// </summary>
        public bool IsCollection { get; private set; }

        public bool IsPrimaryKey { get; private set; }

        public bool IsAutoIncremented { get; private set; }

        public IndexDirection Index { get; private set; }
    }

    public static class PersistentPropertyInfoHelper
    {
        private static readonly Dictionary<System.Type, PersistentPropertyInfo[]> s_PersistentPropertyInfos = new Dictionary<System.Type, PersistentPropertyInfo[]>();

        /// <summary>
        /// The type's persistent properties in declaration order, which is the order of the
        /// table's columns; the same order on every call.
        /// </summary>
        public static IEnumerable<PersistentPropertyInfo> GetPersistentPropertyInfos(System.Type type)
        {
            lock (s_PersistentPropertyInfos)
            {
                PersistentPropertyInfo[] persistentPropertyInfos;
                if (!s_PersistentPropertyInfos.TryGetValue(type, out persistentPropertyInfos))
                {
                    persistentPropertyInfos = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .OrderBy(propertyInfo => propertyInfo.MetadataToken)
                        .Where(propertyInfo => propertyInfo.IsDefined(typeof(StoragePersistAttribute), true) || propertyInfo.IsDefined(typeof(StorageCollectionPersistAttribute), true))
                        .Select(propertyInfo => new PersistentPropertyInfo(propertyInfo, propertyInfo.GetCustomAttribute<StoragePersistAttribute>(true)))
                        .ToArray();
                    s_PersistentPropertyInfos.Add(type, persistentPropertyInfos);
                }

                return persistentPropertyInfos;
            }
        }

        /// <summary>
        /// The number of columns the item stores: its own persistent properties and, for each
        /// collection, those of the children it holds.
        /// </summary>
        public static int GetPersistentPropertyCount(IStorableItem storableItem)
        {
            var count = 0;
            foreach (var persistentPropertyInfo in GetPersistentPropertyInfos(storableItem.GetType()))
            {
                if (!persistentPropertyInfo.IsCollection)
                {
                    count++;
                }
                else if (persistentPropertyInfo.PropertyInfo.GetValue(storableItem, null) is IEnumerable collection)
                {
                    count += collection.Cast<IStorableItem>().Sum(GetPersistentPropertyCount);
                }
            }

            return count;
        }
    }
}
