using System;

namespace TorteBex.Library
{
	/// <summary>
	/// Пометка: класс предназначен для переноса в библиотеку (поведения не имеет).
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
	public sealed class ToLibraryAttribute : Attribute
	{
		public ToLibraryAttribute(string target)
		{
			Target = target;
		}

		public string Target { get; private set; }
	}
}
