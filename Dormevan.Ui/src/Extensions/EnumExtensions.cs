/*
 * Returns the display text for an enum value: the Name from a DisplayAttribute on the matching
 * enum member, or the value's ToString when there is no attribute or no name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Dormevan.Ui.Extensions
{
    public static class EnumExtensions
    {
        public static string GetDisplayName(this Enum enumValue)
        {
            var result = enumValue.GetType()
               .GetMember(enumValue.ToString())
               .First()
               .GetCustomAttribute<DisplayAttribute>()
               ?.GetName();
            return result ?? enumValue.ToString();
        }
    }
}
