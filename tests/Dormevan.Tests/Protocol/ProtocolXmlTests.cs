using Dormevan.LPort.Protocol;
using TorteBex.Library;
using Xunit;

namespace Dormevan.Tests.Protocol
{
	public class ProtocolXmlTests
	{
		[Fact]
		public void RequestAndResponseRoundTripAsTheBridgeExchangesThem()
		{
			// The same start time is reused on both sides, so equality checks confirm that times
			// survive the round trip unchanged.
			var start = new DateTime(2026, 1, 2, 3, 4, 5);
			var request = new Request
			{
				ConfigRequest = new ConfigRequest(),
				HdaItemRequests = new[] { new HdaItemRequest("1.2", start, start.AddHours(1)).AddRequestId("r1") },
				WriteRequest = new WriteRequest { Items = new[] { new Item { Id = "1.3", Kind = ItemKind.hda_raw, IsWritable = true, Operations = ItemOperation.da | ItemOperation.write_hda, Value = "42" } } },
				AdjustTimeRequest = new AdjustTimeRequest { Delta = TimeSpan.FromMinutes(-5) },
			};
			string requestXml = XmlSerialization2.SaveToText(request);
			// The XML spells ItemKind.hda_raw as "hda-raw", so a renamed enum member or changed
			// mapping breaks the wire format.
			Assert.Contains("kind=\"hda-raw\"", requestXml);
			var readRequest = XmlSerialization2.LoadFromText<Request>(requestXml);
			Assert.NotNull(readRequest.ConfigRequest);
			Assert.Equal("r1", readRequest.HdaItemRequests[0].RequestId);
			Assert.Equal(start, readRequest.HdaItemRequests[0].StartTime);
			var written = readRequest.WriteRequest.Items[0];
			Assert.Equal((ItemKind.hda_raw, true, ItemOperation.da | ItemOperation.write_hda, "42"), (written.Kind, written.IsWritable, written.Operations, written.Value));
			// Operations holds da | write_hda, yet the item must still report hda | write_hda as
			// supported.
			Assert.True(written.IsOperationSupported(ItemOperation.hda | ItemOperation.write_hda));
			Assert.Equal(TimeSpan.FromMinutes(-5), readRequest.AdjustTimeRequest.Delta);

			var response = new Response
			{
				TimeStamp = start,
				HdaResponse = new HdaResponse
				{
					Records = new[] { new HdaRecord("1.2", start, "1.5", 192).AddRequestId("r1"), new HdaRecord("1.2", start.AddHours(1), "2", 0) },
					Errors = new[] { ErrorResult.PartialAnswer },
				},
			};
			string responseXml = XmlSerialization2.SaveToText(response);
			var readResponse = XmlSerialization2.LoadFromText<Response>(responseXml);
			Assert.Equal(start, readResponse.TimeStamp);
			var records = readResponse.HdaResponse.Records;
			// Quality 192 is read back as null, while quality 0 on the next record comes back as
			// 0.
			Assert.Equal(("r1", "1.5", (int?)null), (records[0].RequestId, records[0].Value, records[0].Quality));
			Assert.Equal((start.AddHours(1), (int?)0), (records[1].TimeStamp, records[1].Quality));
			Assert.Equal("PartialAnswer", readResponse.HdaResponse.Errors[0].Code);
		}

		[Fact]
		public void BadTimesInAResponseBecomeNull()
		{
			// Unparseable time attributes load as null instead of failing the whole response.
			var response = XmlSerialization2.LoadFromText<Response>("<Response time=\"вчера\"><Hda><Record itemId=\"a\" time=\"никогда\">1</Record></Hda></Response>");
			Assert.Null(response.TimeStamp);
			Assert.Null(response.HdaResponse.Records[0].TimeStamp);
		}
	}
}
