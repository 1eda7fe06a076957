/*
 * Turns enum values into the strings stored in the database: a member tagged with
 * DbEnumValueAttribute maps to its DbValue, and any other member maps to its own name.
 */
using System;

namespace FenraTor.DAL
{
    [AttributeUsage(AttributeTargets.Field)]
    public class DbEnumValueAttribute : Attribute
    {
        public DbEnumValueAttribute(string value)
        {
            DbValue = value;
        }

        public string DbValue { get; }
    }

    public static class DbEnum
    {
        public static string GetDbValue(this Enum eEnum)
        {
            var enumType = eEnum.GetType();
            // The lookup needs ToString to yield a single declared member name; an undefined or
            // combined value finds no field, so enumField is null.
            var enumField = enumType.GetField(eEnum.ToString());
            var attribs = enumField.GetCustomAttributes(typeof(DbEnumValueAttribute), false) as DbEnumValueAttribute[];

            return attribs == null || attribs.Length == 0 ? Enum.GetName(enumType, eEnum) : attribs[0].DbValue;
        }
    }
}
