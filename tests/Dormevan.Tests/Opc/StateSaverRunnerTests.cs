using System.IO.Compression;
using Dormevan.Opc;
using ServerStateCollector = Dormevan.Opc.Diagnostics.ServerStateCollector;
using StateSaverRunner = Dormevan.Opc.Diagnostics.StateSaverRunner;
using SoftTech.Diagnostics;
using Xunit;

namespace Dormevan.Tests.Opc;

public class StateSaverRunnerTests
{
	[Fact]
	public void RunnerWritesRegisteredItemsToZipAndBackup()
	{
		// A unique folder keeps runs apart; it is removed at the end.
		var dir = Path.Combine(Path.GetTempPath(), "opc-state-" + Guid.NewGuid().ToString("N"));
		var file = Path.Combine(dir, "current.lport_state.zip");
		var alive = true;
		try
		{
			var session = DaServerState.CreateForUa("st", "клиент-снимка", () => alive);
			var group = new DaGroupState(session, new OpcTestSource(), "g", 1000, false, 1, 0, 0, 0);
			session.AddGroup(group);
			group.AddServerItem(new DaItem(group, 3, "dev:x", "dev:x", null));
			var saver = new StateSaver(file, TimeSpan.FromSeconds(1), TimeSpan.FromMinutes(47), 150) { CompressToZip = true };
			saver.RegisterItem("Note", () => "заметка");
			saver.RegisterItem("OpcState", () => ServerStateCollector.CollectAllState());
			new StateSaverRunner(saver).Start();

			var backups = Path.Combine(dir, "Backup");
			// Waits up to 10 s for the first backup to appear in the Backup folder next to the
			// file.
			for (var end = DateTime.UtcNow.AddSeconds(10); !(Directory.Exists(backups) && Directory.GetFiles(backups).Length > 0) && DateTime.UtcNow < end;)
				Thread.Sleep(100);
			Assert.Single(Directory.GetFiles(backups, "current.lport_state.*.zip"));
			using var zip = ZipFile.OpenRead(file);
			var names = zip.Entries.Select(e => e.Name).ToArray();
			// Besides the registered items, the zip holds the collection time and the update
			// interval; each entry is named "<name>.xml".
			Assert.Contains("StateCollectionTime.xml", names);
			Assert.Contains("StateUpdateInterval.xml", names);
			string Read(string n) { using var r = new StreamReader(zip.GetEntry(n).Open()); return r.ReadToEnd(); }
			Assert.Contains("заметка", Read("Note.xml"));
			var opc = Read("OpcState.xml");
			Assert.Contains("клиент-снимка", opc);
			Assert.Contains("dev:x", opc);
			Assert.DoesNotContain("<Error>", opc);
		}
		finally
		{
			alive = false;
			// The runner is never stopped and may still hold the file, so a failed delete is
			// ignored.
			try { Directory.Delete(dir, true); } catch (IOException) { }
		}
	}
}
