using Dormevan.Opc;
using Xunit;

namespace Dormevan.Tests.Opc;

public class HdaServerStateTests
{
	class Advising : BaseHdaItemAdvising
	{
		public Advising(HdaServerState s, HdaItem item) : base(s, item, DateTime.UtcNow.AddHours(-1), TimeSpan.FromSeconds(1), 100, false) { }
		public override int TransactionId => 1;
		/// <summary>
		/// This is the handle that CancelAdvise(5) looks up.
		/// </summary>
		public override int CancelHandle => 5;
		public override void OnDataQueued() { }
		public override void ProcessSend() { }
	}

	static (HdaServerState, OpcTestSource, Advising) Start(bool isAdviseAware, Func<bool> alive)
	{
		var ds = new OpcTestSource();
		var state = HdaServerState.CreateForUa(ds, "h", "тест", () => alive(), isAdviseAware);
		var adv = new Advising(state, HdaServerItem.GetHdaServerItem(0, "x", "x", ds));
		state.Advise(adv);
		return (state, ds, adv);
	}

	[Fact]
	public void NotAdviseAwareSessionPollsHistoryAndCancelStopsIt()
	{
		var alive = true;
		try
		{
			var (state, ds, adv) = Start(false, () => alive);
			for (var end = DateTime.UtcNow.AddSeconds(8); ds.HistoryReads < 2 && DateTime.UtcNow < end;)
				Thread.Sleep(100);
			Assert.True(ds.HistoryReads >= 2);
			Assert.True(adv.NumValuesInQueue >= 2);
			Assert.Same(adv, state.CancelAdvise(5));
			// The pause lets a read already in progress finish before the count is taken, and no
			// read may follow in the next 2.5 s.
			Thread.Sleep(300);
			var reads = ds.HistoryReads;
			Thread.Sleep(2500);
			Assert.Equal(reads, ds.HistoryReads);
		}
		finally { alive = false; }
	}

	[Fact]
	public void AdviseAwareSessionDoesNotPoll()
	{
		var alive = true;
		try
		{
			var (state, ds, adv) = Start(true, () => alive);
			// A session that is advise-aware is expected to make no history reads at all.
			Thread.Sleep(2500);
			Assert.Equal(0, ds.HistoryReads);
			Assert.Same(adv, Assert.Single(state.Advisings));
		}
		finally { alive = false; }
	}
}
