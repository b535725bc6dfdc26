// Stand-in for the CMS common library's small extension methods (QuaraNo, QuaraNo.Common, QuaraNo.Common.Convert, QuaraNo.Common.Extensions).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using QuaraNo.Orm.Entities;

namespace QuaraNo
{
    public static class CommonExtensions
    {
        // Trims and collapses every run of whitespace to one space; null stays null.
        public static string Slim(this string value)
        {
            if (value == null)
            {
                return null;
            }

            return string.Join(" ", value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        // Cuts the text to at most length characters; null stays null.
        public static string Max(this string value, int length)
        {
            return value != null && value.Length > length ? value.Substring(0, length) : value;
        }

        // Cuts the text to the column length of the field.
        public static string Max(this string value, iEntityField field)
        {
            int length = ((EntityField)field).Length;
            return length > 0 ? value.Max(length) : value;
        }

        public static bool IsEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }
    }
}

namespace QuaraNo.Common
{
    public static class CollectionExtensions
    {
        // Adds the items that are not null (none when items is null) and returns the list.
        public static List<T> AddNotNull<T>(this List<T> list, IEnumerable<T> items)
        {
            if (items != null)
            {
                list.AddRange(items.Where(i => i != null));
            }

            return list;
        }
    }
}

namespace QuaraNo.Common.Convert
{
    public static class ConvertExtensions
    {
        // Converts a value (e.g. a spreadsheet cell) to T with the invariant culture; null gives default(T).
        public static T To<T>(this object value)
        {
            if (value == null || value is DBNull)
            {
                return default;
            }

            if (value is T typed)
            {
                return typed;
            }

            Type target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
            {
                return (T)(value is string name ? Enum.Parse(target, name, true) : Enum.ToObject(target, value));
            }

            return (T)System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}

namespace QuaraNo.Common.Extensions
{
    public static class DateTimeExtensions
    {
        // Unix time in seconds.
        public static long ToTimestamp(this DateTime value)
        {
            return new DateTimeOffset(value).ToUnixTimeSeconds();
        }
    }
}
