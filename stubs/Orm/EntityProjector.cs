// Stand-in for the ORM's projections (QuaraNo.Orm.Entities): EntityProjector / EntityProjectorMapping map
// model properties to fields (from their field attributes or Set/Add), run the query and fold the
// joined rows into one model per key, filling List<> properties and child-model lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace QuaraNo.Orm.Entities
{
    public abstract class EntityProjectorBase
    {
        /// <summary>One model property and its candidate fields (the first whose table is in the query is used).</summary>
        internal class Map
        {
            public PropertyInfo Property;
            public List<EntityField> Fields = new List<EntityField>();
            public bool Count;
            public bool Key;
            public Shape Child;
            public EntityField Field;
            public int Column;
        }

        internal class Shape
        {
            public Type Type;
            public List<Map> Maps = new List<Map>();
        }

        internal Shape shape;

        internal static Shape FromModel(Type type)
        {
            var shape = new Shape { Type = type };
            foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var projector = (EntityProjectorAttribute)Attribute.GetCustomAttribute(p, typeof(EntityProjectorAttribute), true);
                var itemType = ListItemType(p.PropertyType);
                if (projector != null && itemType != null && itemType != typeof(string) && itemType.IsClass)
                {
                    shape.Maps.Add(new Map { Property = p, Child = FromModel(itemType) });
                    continue;
                }
                var fields = Attribute.GetCustomAttributes(p, typeof(EntityFieldReferenceAttribute), true)
                    .Select(a => ((EntityFieldReferenceAttribute)a).Field as EntityField).Where(f => f is not null).ToList();
                if (fields.Count > 0)
                {
                    shape.Maps.Add(new Map { Property = p, Fields = fields, Key = projector?.Unique == true });
                }
            }
            return shape;
        }

        static Type ListItemType(Type t)
        {
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }

        internal void SetMap(LambdaExpression property, EntityField field, bool count, bool key)
        {
            var body = property.Body is UnaryExpression u ? u.Operand : property.Body;
            var p = (PropertyInfo)((MemberExpression)body).Member;
            p = shape.Type.GetProperty(p.Name);
            shape.Maps.RemoveAll(m => m.Property.Name == p.Name);
            shape.Maps.Add(new Map { Property = p, Fields = new List<EntityField> { field }, Count = count, Key = key });
        }

        /// <summary>Selects the mapped fields of the tables in the query and assigns their columns.</summary>
        static List<Map> Resolve(Shape shape, List<EntityTable> tables, List<string> columns)
        {
            var used = new List<Map>();
            foreach (var m in shape.Maps)
            {
                if (m.Child != null)
                {
                    if (Resolve(m.Child, tables, columns).Count > 0)
                    {
                        used.Add(m);
                    }
                    continue;
                }
                m.Field = m.Fields.FirstOrDefault(f => tables.Contains(f.Table));
                if (m.Field is null)
                {
                    continue;
                }
                m.Column = columns.Count;
                columns.Add(m.Count ? $"COUNT({SqlBuilder.Column(m.Field)})" : SqlBuilder.Column(m.Field));
                used.Add(m);
            }
            shape.Maps = shape.Maps.Where(used.Contains).ToList();
            return used;
        }

        internal List<T> Run<T>(EntityHelper helper, Query query, iPagerModel pager)
        {
            var columns = new List<string>();
            var s = new Shape { Type = shape.Type, Maps = shape.Maps.Select(Copy).ToList() };
            Resolve(s, query.Tables(), columns);
            var plain = AllMaps(s).Where(m => !m.Count).Select(m => columns[m.Column]).ToList();
            var groupBy = AllMaps(s).Any(m => m.Count) && plain.Count > 0 ? " GROUP BY " + string.Join(", ", plain) : "";
            var rows = helper.Select(query, columns.Count > 0 ? string.Join(", ", columns) : "1", groupBy, pager);
            var result = new List<object>();
            var byKey = new Dictionary<string, Folded>();
            foreach (var row in rows)
            {
                Fold(s, row, result, byKey);
            }
            return result.Cast<T>().ToList();
        }

        static Map Copy(Map m)
        {
            return new Map { Property = m.Property, Fields = m.Fields, Count = m.Count, Key = m.Key,
                Child = m.Child == null ? null : new Shape { Type = m.Child.Type, Maps = m.Child.Maps.Select(Copy).ToList() } };
        }

        static IEnumerable<Map> AllMaps(Shape s)
        {
            return s.Maps.SelectMany(m => m.Child != null ? AllMaps(m.Child) : new[] { m });
        }

        class Folded
        {
            public object Model;
            public Dictionary<string, Folded> Children = new Dictionary<string, Folded>();
        }

        /// <summary>Adds the row to the model with the same key (or a new one), and its list values and children.</summary>
        static void Fold(Shape s, object[] row, IList into, Dictionary<string, Folded> byKey)
        {
            var keys = s.Maps.Where(m => m.Key).ToList();
            var key = keys.Count > 0 ? string.Join("\u0001", keys.Select(k => Convert.ToString(row[k.Column]))) : null;
            if (key == null || !byKey.TryGetValue(key, out var folded))
            {
                folded = new Folded { Model = Activator.CreateInstance(s.Type) };
                foreach (var m in s.Maps)
                {
                    if (m.Child != null || ListItemType(m.Property.PropertyType) != null)
                    {
                        m.Property.SetValue(folded.Model, Activator.CreateInstance(m.Property.PropertyType));
                    }
                    else
                    {
                        m.Property.SetValue(folded.Model, DbValue.FromDb(row[m.Column], m.Property.PropertyType));
                    }
                }
                into.Add(folded.Model);
                if (key != null)
                {
                    byKey[key] = folded;
                }
            }
            foreach (var m in s.Maps)
            {
                var list = m.Property.GetValue(folded.Model) as IList;
                if (m.Child != null)
                {
                    var childKeys = m.Child.Maps.Where(c => c.Key && c.Child == null).ToList();
                    if (childKeys.Count > 0 && childKeys.All(c => row[c.Column] == null))
                    {
                        continue;
                    }
                    Fold(m.Child, row, list, folded.Children);
                }
                else if (list != null && row[m.Column] != null)
                {
                    var value = DbValue.FromDb(row[m.Column], ListItemType(m.Property.PropertyType));
                    if (!list.Contains(value))
                    {
                        list.Add(value);
                    }
                }
            }
        }
    }

    public abstract class EntityProjectorBase<TModel, TSelf> : EntityProjectorBase where TSelf : EntityProjectorBase<TModel, TSelf>, new()
    {
        protected EntityProjectorBase()
        {
            shape = new Shape { Type = typeof(TModel) };
        }

        /// <summary>Maps each model property through its field attribute.</summary>
        public static TSelf CreateFromModel()
        {
            return new TSelf { shape = FromModel(typeof(TModel)) };
        }

        public TSelf Set(Expression<Func<TModel, object>> property, iEntityField field)
        {
            SetMap(property, (EntityField)field, false, false);
            return (TSelf)this;
        }

        public TSelf Set(Expression<Func<TModel, object>> property, Aggregation aggregation)
        {
            SetMap(property, aggregation.Field, true, false);
            return (TSelf)this;
        }

        public TSelf SetUnique(Expression<Func<TModel, object>> property, iEntityField field)
        {
            SetMap(property, (EntityField)field, false, true);
            return (TSelf)this;
        }

        public TSelf Add(Expression<Func<TModel, object>> property, iEntityField field)
        {
            return Set(property, field);
        }
    }

    public class EntityProjectorMapping<TModel> : EntityProjectorBase<TModel, EntityProjectorMapping<TModel>>
    {
        internal List<TModel> Run(EntityHelper helper, Query query, iPagerModel pager)
        {
            return Run<TModel>(helper, query, pager);
        }
    }

    public class EntityProjector<TModel> : EntityProjectorBase<TModel, EntityProjector<TModel>>
    {
        /// <summary>Runs the query (with its pager) and folds the rows into one model per key.</summary>
        public List<TModel> Merge(EntityHelper helper, Query query)
        {
            return Run<TModel>(helper, query, query.Pager);
        }
    }
}
