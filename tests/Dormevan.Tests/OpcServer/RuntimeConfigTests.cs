using Dormevan.LPort.OpcServer;
using Dormevan.LPort.Protocol;
using Xunit;

namespace Dormevan.Tests.OpcServer
{
	public class RuntimeConfigTests
	{
		/// <summary>
		/// extra adds a second property under T1, which gives a config of a different shape.
		/// </summary>
		static Config Make(string interval, bool extra = false) => new Config
		{
			Items = new[]
			{
				new Item { Name = "T1", Id = "11", Kind = ItemKind.da, ValueType = ValueTypes.Float, Children = new[]
				{
					new Item { Name = "UpdateInterval", Id = "11.p", Kind = ItemKind.property, ValueType = ValueTypes.TimeSpan, Value = interval },
				}.Concat(extra ? new[] { new Item { Name = "X", Id = "11.x", Kind = ItemKind.property, ValueType = ValueTypes.Int, Value = "1" } } : new Item[0]).ToArray() },
			}
		};

		static string Interval(RuntimeConfig config) =>
			config.FindPropertyValue(config.FindChildByName(config.FindChildByName(null, "T1"), "UpdateInterval"));

		[Fact]
		public void PropertyValuesAreFoundAndTakenOverFromAConfigOfTheSameShape()
		{
			var config = new RuntimeConfig(Make("01:00:00"));
			Assert.Equal("01:00:00", Interval(config));

			Assert.True(config.TryUpdatePropertyValues(new RuntimeConfig(Make("00:30:00"))));
			Assert.Equal("00:30:00", Interval(config));

			// A config of another shape is refused and every value stays as it was.
			Assert.False(config.TryUpdatePropertyValues(new RuntimeConfig(Make("00:10:00", extra: true))));
			Assert.Equal("00:30:00", Interval(config));
		}
	}
}
