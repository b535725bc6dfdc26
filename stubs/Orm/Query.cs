// Stand-in for the ORM's query builder (QuaraNo.Orm.Entities): conditions and field operators,
// joins by relation, ordering, paging and grouping, rendered as parameterised SQLite SQL.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace QuaraNo.Orm.Entities
{
    public enum JoinType
    {
        Inner,
        LeftOuterJoin,
        Left = LeftOuterJoin,
        LeftJoin = LeftOuterJoin,
        left = LeftOuterJoin
    }

    public enum OrderByDirection
    {
        Ascending,
        asc = Ascending,
        Descending,
        Desc = Descending,
        desc = Descending
    }

    /// <summary>Collects the parameters of one SQL command.</summary>
    internal class SqlBuilder
    {
        public readonly List<SqliteParameter> Parameters = new List<SqliteParameter>();

        public string Param(object value)
        {
            var name = "@p" + Parameters.Count;
            Parameters.Add(new SqliteParameter(name, value ?? DBNull.Value));
            return name;
        }

        public static string Column(EntityField f) => $"\"{f.Table.Name}\".\"{f.Name}\"";

        public static string OrderBy(List<(EntityField Field, OrderByDirection Direction)> items)
        {
            return items.Count == 0 ? "" : " ORDER BY " + string.Join(", ", items.Select(o => Column(o.Field) + (o.Direction == OrderByDirection.Descending ? " DESC" : " ASC")));
        }
    }

    public abstract class Condition
    {
        internal abstract string ToSql(SqlBuilder b);

        public static Condition operator &(Condition a, Condition b) => new CombinedCondition(a, "AND", b);
        public static Condition operator |(Condition a, Condition b) => new CombinedCondition(a, "OR", b);
    }

    internal class CombinedCondition : Condition
    {
        readonly Condition left, right;
        readonly string op;

        public CombinedCondition(Condition left, string op, Condition right)
        {
            this.left = left;
            this.op = op;
            this.right = right;
        }

        internal override string ToSql(SqlBuilder b) => $"({left.ToSql(b)} {op} {right.ToSql(b)})";
    }

    /// <summary>field = value; a null value tests IS NULL, a list tests IN.</summary>
    public class Filter : Condition
    {
        readonly EntityField field;
        readonly object value;
        readonly string op;

        public Filter(iEntityField field, object value) : this(field, value, "=")
        {
        }

        internal Filter(iEntityField field, object value, string op)
        {
            this.field = (EntityField)field;
            this.value = value;
            this.op = op;
        }

        internal override string ToSql(SqlBuilder b)
        {
            var col = SqlBuilder.Column(field);
            if (value == null)
            {
                return col + (op == "<>" ? " IS NOT NULL" : " IS NULL");
            }
            if (value is IEnumerable list && !(value is string))
            {
                var items = list.Cast<object>().Select(v => b.Param(DbValue.ToDb(field, v))).ToList();
                if (items.Count == 0)
                {
                    return op == "<>" ? "1=1" : "1=0";
                }
                return $"{col} {(op == "<>" ? "NOT IN" : "IN")} ({string.Join(", ", items)})";
            }
            return $"{col} {op} {b.Param(DbValue.ToDb(field, value))}";
        }
    }

    public class ConditionCollection : Condition
    {
        readonly List<Condition> conditions = new List<Condition>();

        public ConditionCollection AddWithOr(Condition condition)
        {
            conditions.Add(condition);
            return this;
        }

        internal override string ToSql(SqlBuilder b)
        {
            return conditions.Count == 0 ? "1=1" : "(" + string.Join(" OR ", conditions.Select(c => c.ToSql(b))) + ")";
        }
    }

    /// <summary>COUNT of a field, for projections.</summary>
    public class Aggregation
    {
        internal Aggregation(EntityField field)
        {
            Field = field;
        }

        internal EntityField Field { get; }
    }

    public class OrderByCollection
    {
        internal readonly List<(EntityField Field, OrderByDirection Direction)> Items = new List<(EntityField, OrderByDirection)>();

        public OrderByCollection(iEntityField field, OrderByDirection direction)
        {
            Items.Add(((EntityField)field, direction));
        }

        internal string ToSql() => SqlBuilder.OrderBy(Items);
    }

    public class Join
    {
        internal readonly JoinType Type;
        internal readonly EntityField A, B;
        internal readonly Condition Condition;

        public Join(JoinType type, iEntityField a, iEntityField b, Condition condition = null)
        {
            Type = type;
            A = (EntityField)a;
            B = (EntityField)b;
            Condition = condition;
        }
    }

    public class Query
    {
        internal EntityTable Table;
        internal readonly List<Join> Joins = new List<Join>();
        internal readonly List<Condition> Conditions = new List<Condition>();
        internal readonly List<(EntityField Field, OrderByDirection Direction)> Orders = new List<(EntityField, OrderByDirection)>();
        internal iPagerModel Pager;

        public Query SetTable(EntityTable table)
        {
            Table = table;
            return this;
        }

        public Query SetTable<TFields>() where TFields : EntityFieldsBase<TFields>
        {
            return SetTable(EntityFieldsBase<TFields>.Table);
        }

        public Query AddJoin(EntityRelation relation, JoinType joinType = JoinType.Inner, Condition condition = null)
        {
            return AddJoin(new Join(joinType, relation.From, relation.To, condition));
        }

        public Query AddJoin(EntityRelation relation, Condition condition)
        {
            return AddJoin(relation, JoinType.Inner, condition);
        }

        public Query AddJoin<T>(EntityRelation relation, JoinType joinType = JoinType.Inner, Condition condition = null)
        {
            return AddJoin(relation, joinType, condition);
        }

        public Query AddJoin(Join join)
        {
            Joins.Add(join);
            return this;
        }

        public Query AddCondition(Condition condition)
        {
            Conditions.Add(condition);
            return this;
        }

        public Query AddOrder(iEntityField field, OrderByDirection direction = OrderByDirection.Ascending)
        {
            Orders.Add(((EntityField)field, direction));
            return this;
        }

        public Query AddOrder<TFields>(iEntityField field, OrderByDirection direction = OrderByDirection.Ascending)
        {
            return AddOrder(field, direction);
        }

        public Query UsePager(iPagerModel pager)
        {
            Pager = pager;
            return this;
        }

        /// <summary>The projector's fields are selected when the query runs; it groups by them when it has an aggregate.</summary>
        public Query AddGroupingAndFields(EntityProjectorBase projector)
        {
            return this;
        }

        /// <summary>The base table followed by each joined table, in join order.</summary>
        internal List<EntityTable> Tables()
        {
            var tables = new List<EntityTable> { Table };
            foreach (var j in Joins)
            {
                tables.Add(JoinedTable(tables, j));
            }
            return tables;
        }

        static EntityTable JoinedTable(List<EntityTable> present, Join j)
        {
            if (present.Contains(j.A.Table) && !present.Contains(j.B.Table))
            {
                return j.B.Table;
            }
            if (present.Contains(j.B.Table) && !present.Contains(j.A.Table))
            {
                return j.A.Table;
            }
            throw new InvalidOperationException($"Join {j.A.Table.Name}-{j.B.Table.Name} does not add one new table to the query");
        }

        /// <summary>FROM, joins and WHERE.</summary>
        internal string FromWhereSql(SqlBuilder b)
        {
            var tables = new List<EntityTable> { Table };
            var sql = $" FROM \"{Table.Name}\"";
            foreach (var j in Joins)
            {
                var t = JoinedTable(tables, j);
                tables.Add(t);
                sql += $" {(j.Type == JoinType.Inner ? "INNER" : "LEFT")} JOIN \"{t.Name}\" ON {SqlBuilder.Column(j.A)} = {SqlBuilder.Column(j.B)}";
                if (j.Condition != null)
                {
                    sql += " AND " + j.Condition.ToSql(b);
                }
            }
            if (Conditions.Count > 0)
            {
                sql += " WHERE " + string.Join(" AND ", Conditions.Select(c => c.ToSql(b)));
            }
            return sql;
        }

        internal string OrderSql() => SqlBuilder.OrderBy(Orders);
    }
}
