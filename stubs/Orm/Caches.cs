// Stand-in for the ORM's caches (QuaraNo.Orm.Entities): CacheMethodOutput keeps a method's result until
// a table of its dependencies is written through the ORM; EntityCollectionCache keeps all rows of a table.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraNo.Orm.Entities
{
    public class CacheMethodOutput<T>
    {
        readonly object sync = new object();
        string stamp;
        T value;

        public List<iEntityField> Dependencies { get; set; } = new List<iEntityField>();
        public Func<T> MethodCall { get; set; }

        public T GetObject()
        {
            lock (sync)
            {
                var current = EntityHelper.Stamp(Dependencies.Select(f => f.Table.Name).Distinct());
                if (stamp != current)
                {
                    value = MethodCall();
                    stamp = current;
                }
                return value;
            }
        }
    }

    public class EntityCollectionCache<T> where T : EntityBase, new()
    {
        readonly CacheMethodOutput<List<T>> cache;

        public EntityCollectionCache()
        {
            cache = new CacheMethodOutput<List<T>>
            {
                Dependencies = new List<iEntityField>(new T().table.Fields),
                MethodCall = () =>
                {
                    using var helper = EntityHelper.Create();
                    return helper.FetchCollection<T>();
                }
            };
        }

        public List<T> Collection => cache.GetObject();
    }
}
