/*
 * Presents any .NET object as an OPC browse tree using reflection. A path is an array of Element
 * and Member entries that GetElementChilds produced. An empty path means the root object, which
 * the getter returns. Only the last entry is used to find a value or a name. A member is named
 * after its field or property, and an array element after its 1-based index.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TorteBex.Library;

namespace Dormevan.Opc
{
	/// <summary>
	/// Источник данных OPC-сервера, обертывающий любой .Net объект
	/// </summary>
	class ObjectDataSource : IOpcDataSource
	{
		/// <summary>
		/// Конструктор.
		/// </summary>
		public ObjectDataSource(Getter<object> objectGetter)
		{
			// The getter runs each time the root is browsed, so the root object can differ from
			// one call to the next.
			this.objectGetter = objectGetter;
		}
		Getter<object> objectGetter;

		#region IOpcDataSource Members

		public ICollection GetElementChilds(object[] path)
		{
			// Earlier path entries are not walked again. The value is the one stored in the last
			// entry when its parent's child list was built.
			var obj = path.Length == 0 ? this.objectGetter() : GetObject(path);

			if (obj != null)
			{
				var type = obj.GetType();
				// Strings, primitives, DateTime, decimal and null have no type code Object, so
				// they yield an empty child list.
				if (Type.GetTypeCode(type) == TypeCode.Object)
				{
                    // массив?
                    if (type.IsArray)
                    {
                        // Elements are numbered from 1. A three-element array gives children named
                        // "1", "2" and "3".
                        return obj.As<Array>().Cast<object>().Select((element, index) => new Element() { Index = index + 1, ElementValue = element }).ToArray();
                    }
                    else
                    {
                        // Lists public instance fields, plus readable properties that are not
                        // indexers, sorted by name. Each value is read once here and stored in its
                        // Member entry.
                        return type.FindMembers(MemberTypes.Field | MemberTypes.Property, BindingFlags.Instance | BindingFlags.Public, null, null)
                            .Where(member => { var property = member as PropertyInfo; return property == null || (property.CanRead && property.GetIndexParameters().Length == 0); })
                            .OrderBy(member => member.Name)
                            .Select(member => new Member() { MemberInfo = member, MemberValue = member.GetValue(obj) }).ToArray();
                    }
				}
			}
			return Array<object>.Empty;
		}

		public string GetElementName(object[] path)
		{
			// An empty path or an unknown entry type gives a null name.
			var lastObject = path.LastOrDefault();
            if (lastObject is Member)
                return ((Member)lastObject).MemberInfo.Name;
            if (lastObject is Element)
                return ((Element)lastObject).Index.ToString();

            return null;
		}

		public ItemProperty[] GetItemProperties(object[] path)
		{
			return Array<ItemProperty>.Empty;
		}

		#region Synchronous Read/Write Members

		#region Reading

		public bool IsItem(object[] path)
		{
			// Every node reports itself as an item, including nodes that have children.
			return true;
        }

        struct Element
        {
            public int Index;
            public object ElementValue;
        }
        struct Member
        {
            public MemberInfo MemberInfo;
            public object MemberValue;
        }


        /// <summary>
        /// Returns null for an empty path or a last entry that is neither Member nor Element.
        /// </summary>
        private static object GetObject(object[] path)
        {
            var lastObject = path.LastOrDefault();

            if (lastObject is Member)
                return ((Member)lastObject).MemberValue;
            if (lastObject is Element)
                return ((Element)lastObject).ElementValue;

            return null;
        }

        #endregion
        #endregion
        #endregion

        #region Async Read/Write Members

		public void AsyncRead(object[] path, AsyncReadCallback callback)
		{
		}

		public void AsyncReadHistory(object[] path, DateTime startTime, DateTime endTime, AsyncReadHistoryCallback callback)
		{
		}

		#endregion
	}
}
