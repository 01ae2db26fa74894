using Dormevan.LPort.OpcServer;
using Dormevan.LPort.OpcServer.Interface;
using TorteBex.Library;
using Xunit;

namespace Dormevan.Tests.OpcServer
{
	public class LicenceTests
	{
		[Fact]
		public void LicenceWithoutAValidSignatureIsNotValidWhateverItAllows()
		{
			// Файл без подписи и с поддельной подписью; в остальном лицензия разрешает всё.
			var dir = ApplicationHlp.MapPath("Licenses");
			Directory.CreateDirectory(dir);
			var ids = new[] { Guid.NewGuid(), Guid.NewGuid() };
			// The licence body has the id and DongleKey NONE; slot {1} takes the signature element
			// or nothing.
			var body = "<LPortLicenseInfo><Id>{0}</Id><Name>test</Name><DongleKey>NONE</DongleKey>{1}</LPortLicenseInfo>";
			File.WriteAllText(Path.Combine(dir, ids[0] + ".zalnovo_license"), string.Format(body, ids[0], ""));
			// A signature of correct shape but with a zero digest and value must fail the check
			// just as a missing one does.
			File.WriteAllText(Path.Combine(dir, ids[1] + ".zalnovo_license"), string.Format(body, ids[1],
				"<Signature xmlns=\"http://www.w3.org/2000/09/xmldsig#\"><SignedInfo><CanonicalizationMethod Algorithm=\"http://www.w3.org/TR/2001/REC-xml-c14n-20010315\" />" +
				"<SignatureMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#rsa-sha1\" /><Reference URI=\"\"><Transforms><Transform Algorithm=\"http://www.w3.org/2000/09/xmldsig#enveloped-signature\" /></Transforms>" +
				"<DigestMethod Algorithm=\"http://www.w3.org/2000/09/xmldsig#sha1\" /><DigestValue>AAAAAAAAAAAAAAAAAAAAAAAAAAA=</DigestValue></Reference></SignedInfo><SignatureValue>AAAA</SignatureValue></Signature>"));
			try
			{
				// Filtered to the two ids, since other licence files may sit in the same
				// directory.
				var infos = new LPortServerConfigurator(Path.Combine(dir, "none.config")).GetLicenseInfos().Where(i => ids.Contains(i.Id)).ToArray();
				Assert.Equal(2, infos.Length);
				Assert.All(infos, i => Assert.Equal(LicenseStatus.SignatureCheckFailed, i.Status.Status));
			}
			finally
			{
				foreach (var id in ids)
					File.Delete(Path.Combine(dir, id + ".zalnovo_license"));
			}
		}
	}
}
