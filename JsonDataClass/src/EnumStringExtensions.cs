using System;
using System.ComponentModel;
using System.Reflection;

namespace JsonDataClass
{
    public static class EnumStringExtensions
    {
        /// <summary>
        /// The [Description] text of an enum member, or its name where it has none (read by reflection).
        /// </summary>
        public static string GetStringSlow(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            DescriptionAttribute description = field == null ? null : field.GetCustomAttribute<DescriptionAttribute>();
            return description != null && !string.IsNullOrEmpty(description.Description) ? description.Description : value.ToString();
        }
    }
}
