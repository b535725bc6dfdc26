// Stand-in for the CMS common library's enum helpers (QuaraNo.Common): default and alternative-name attributes, and enum values as options.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace QuaraNo.Common
{
    // Marks the enum member that stands for "not set".
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDefaultValueAttribute : Attribute
    {
    }

    // Other names under which a stored value is read as this enum member.
    [AttributeUsage(AttributeTargets.Field)]
    public class EnumAlternativeNamesAttribute : Attribute
    {
        public EnumAlternativeNamesAttribute(params string[] names)
        {
            Names = names;
        }

        public string[] Names { get; }
    }

    public class KeyValueDisabledModel<T> : KeyValueModel<T>
    {
        public bool Disabled { get; set; }
    }

    public static class EnumExtensions
    {
        // One option per enum member: Id is the name (T string) or the number, Label the name; [Obsolete] members are disabled.
        public static List<KeyValueDisabledModel<T>> AsKeyValueDisabledModel<T>(this Type enumType)
        {
            return enumType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => new KeyValueDisabledModel<T>
                {
                    Id = (T)System.Convert.ChangeType(typeof(T) == typeof(string) ? f.Name : f.GetRawConstantValue(), typeof(T)),
                    Label = f.Name,
                    Disabled = f.IsDefined(typeof(ObsoleteAttribute))
                })
                .ToList();
        }
    }
}
