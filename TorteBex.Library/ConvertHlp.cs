using System;
using System.Globalization;

namespace TorteBex.Library
{
	/// <summary>
	/// Преобразования значений без исключений: неразбираемое значение даёт значение по умолчанию.
	/// </summary>
	public static partial class ConvertHlp
	{
		/// <summary>
		/// Преобразует значение (обычно строку из XML или appSettings) к типу T в инвариантной культуре.
		/// null, пустая строка и неразбираемое значение дают default(T).
		/// </summary>
		public static T ToTypeOrDefault<T>(this object value)
		{
			object result = ToType(value, typeof(T));
			return result == null ? default(T) : (T)result;
		}

		/// <summary>
		/// Число или строка в double; null и неразбираемое значение дают null.
		/// </summary>
		public static double? ToDouble(this object value)
		{
			return ToTypeOrDefault<double?>(value);
		}

		static object ToType(object value, Type type)
		{
			if (value == null)
				return null;
			Type target = Nullable.GetUnderlyingType(type) ?? type;
			if (target.IsInstanceOfType(value))
				return value;
			try
			{
				var s = value as string;
				if (s != null)
				{
					s = s.Trim();
					if (s.Length == 0)
						return null;
					if (target.IsEnum)
						return Enum.Parse(target, s, true);
					if (target == typeof(Guid))
						return Guid.Parse(s);
					if (target == typeof(TimeSpan))
						return TimeSpan.Parse(s, CultureInfo.InvariantCulture);
					if (target == typeof(bool))
					{
						if (s == "1") return true;
						if (s == "0") return false;
					}
				}
				if (target.IsEnum)
					return Enum.ToObject(target, value);
				return Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
