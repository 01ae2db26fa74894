/*
 * Immutable record of one item property: its id, the matching HDA attribute id, name, description,
 * value and value type.
 */
using System;

namespace Dormevan.Opc {
	public class ItemProperty {
		public readonly int PropertyId;
		public readonly int HdaAttributeId;
		public readonly string Name;
		public readonly string Description;
		public readonly object Value;
		public readonly Type ValueType;

		public ItemProperty(int propertyId, int hdaAttributeId, string name, string description, object value, Type valueType) {
			PropertyId = propertyId;
			HdaAttributeId = hdaAttributeId;
			Name = name;
			Description = description;
			Value = value;
			ValueType = valueType;
		}
	}
}
