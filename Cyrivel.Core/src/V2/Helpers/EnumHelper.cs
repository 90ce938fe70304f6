using System;
using System.ComponentModel;
using System.Reflection;

namespace Cyrivel.Core.V2.Helpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// The text of the enum member's Description attribute (SerialStatus.Picked gives its
        /// display text), or the member's name when it has none.
        /// </summary>
        public static string GetEnumDescription(this Enum value)
        {
            if (value == null)
                return null;

            FieldInfo field = value.GetType().GetField(value.ToString());
            if (field == null)
                return value.ToString();

            DescriptionAttribute attribute = field.GetCustomAttribute<DescriptionAttribute>(false);
            return attribute != null ? attribute.Description : value.ToString();
        }
    }
}
