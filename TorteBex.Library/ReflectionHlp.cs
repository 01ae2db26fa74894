using System;
using System.Reflection;

namespace TorteBex.Library
{
	public static partial class ReflectionHlp
	{
		/// <summary>Отображаемое имя перечисления или его значения.</summary>
		[AttributeUsage(AttributeTargets.Enum | AttributeTargets.Field)]
		public sealed class EnumDisplayNameAttribute : Attribute
		{
			public EnumDisplayNameAttribute(string displayName)
			{
				DisplayName = displayName;
			}

			public string DisplayName { get; private set; }
		}

		/// <summary>Текст атрибута EnumDisplayName у значения, иначе value.ToString().</summary>
		public static string GetEnumDisplayName(Enum value)
		{
			if (value == null)
				return null;
			FieldInfo field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
			var attr = field == null ? null : field.GetCustomAttribute<EnumDisplayNameAttribute>();
			return attr != null ? attr.DisplayName : value.ToString();
		}

		/// <summary>Значение поля или свойства без параметров.</summary>
		public static object GetValue(this MemberInfo member, object obj)
		{
			var field = member as FieldInfo;
			if (field != null)
				return field.GetValue(obj);
			var property = member as PropertyInfo;
			if (property != null)
				return property.GetValue(obj, null);
			throw new ArgumentException("Ожидается поле или свойство: " + member, nameof(member));
		}
	}
}
