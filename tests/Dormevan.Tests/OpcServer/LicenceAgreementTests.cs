using Dormevan.LPort.OpcServer;
using Xunit;

namespace Dormevan.Tests.OpcServer
{
	public class LicenceAgreementTests
	{
		[Fact]
		public void AgreementAsksUntilYesOrNoAndRemembersYes()
		{
			var text = Path.Combine(Path.GetTempPath(), $"eula-{Guid.NewGuid()}.txt");
			File.WriteAllText(text, "Условия");
			// The marker file's name is built from the text file's name, and it lives in the
			// current directory, so finally deletes it there.
			var marker = "." + Path.GetFileName(text) + ".accepted";
			var input = Console.In;
			try
			{
				Console.SetIn(new StringReader("нет\n"));
				Assert.False(LicenseHlp.AcceptLicense(text));
				// An answer that is neither yes nor no makes it ask again.
				Console.SetIn(new StringReader("может быть\nда\n"));
				Assert.True(LicenseHlp.AcceptLicense(text));
				Assert.True(File.Exists(marker));
				// Empty input still gives true, because the marker from the earlier yes counts as
				// acceptance.
				Console.SetIn(new StringReader(""));
				Assert.True(LicenseHlp.AcceptLicense(text));
			}
			finally
			{
				Console.SetIn(input);
				File.Delete(text);
				File.Delete(marker);
			}
		}
	}
}
