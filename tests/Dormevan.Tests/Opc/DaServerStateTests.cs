using System.Runtime.InteropServices;
using Dormevan.Opc;
using Xunit;

namespace Dormevan.Tests.Opc;

public class DaServerStateTests
{
	/// <summary>
	/// Polls every 50 ms, and checks once more after the deadline so a condition met at the last
	/// moment still counts.
	/// </summary>
	static bool WaitFor(Func<bool> cond, int ms = 5000)
	{
		for (var end = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < end; Thread.Sleep(50))
			if (cond()) return true;
		return cond();
	}

	[Fact]
	public void UaSessionAddsGroupAndItemPollsSourceRaisesEvents()
	{
		var alive = true;
		var seen = new List<string>();
		DaServerState state = null;
		// The events are static and fire for sessions of other tests too, so each handler records
		// only this test's state.
		Action<DaServerState, DaGroupState> onGroupAdded = (s, g) => { if (s == state) lock (seen) seen.Add("GroupAdded"); };
		Action<DaServerState, DaGroupState> onGroupRemoved = (s, g) => { if (s == state) lock (seen) seen.Add("GroupRemoved"); };
		Action<DaServerState, DaItem> onItemAdded = (s, i) => { if (s == state) lock (seen) seen.Add("ItemAdded"); };
		Action<DaServerState, DaItem> onItemState = (s, i) => { if (s == state) lock (seen) seen.Add("ItemStateChanged"); };
		Action<DaServerState> onRemoved = s => { if (s == state) lock (seen) seen.Add("ServerStateRemoved"); };
		DaServerState.GroupAdded += onGroupAdded; DaServerState.GroupRemoved += onGroupRemoved;
		DaServerState.ItemAdded += onItemAdded; DaServerState.ItemStateChanged += onItemState;
		DaServerState.ServerStateRemoved += onRemoved;
		try
		{
			state = DaServerState.CreateForUa("s1", "тест", () => alive);
			Assert.Contains(state, DaServerState.AllServerStates);
			// 250 ms is asked for here, but the group reports an update rate of one second.
			var group = new DaGroupState(state, new OpcTestSource(), "g1", 250, true, 7, 0, 0, 0);
			state.AddGroup(group);
			var item = new DaItem(group, 11, "a:b", "a:b", null) { IsActive = true };
			group.AddServerItem(item);

			Assert.Equal(TimeSpan.FromSeconds(1), group.UpdateRate);
			Assert.Same(group, Assert.Single(state.Groups));
			Assert.Same(item, Assert.Single(group.Items));
			// The test source always answers 42, so this value proves the group polled it.
			Assert.True(WaitFor(() => Equals(item.LastValue.Value, 42)));
			Assert.Equal(OpcQuality.Good, item.LastValue.Quality);

			alive = false;
			Assert.True(WaitFor(() => !DaServerState.AllServerStates.Contains(state)));
			lock (seen)
				Assert.Equal(new[] { "GroupAdded", "ItemStateChanged", "ItemAdded", "GroupRemoved", "ServerStateRemoved" }, seen);
		}
		finally
		{
			// Clearing the flag here ends the session even when an assertion has failed, so it
			// does not keep polling during other tests.
			alive = false;
			DaServerState.GroupAdded -= onGroupAdded; DaServerState.GroupRemoved -= onGroupRemoved;
			DaServerState.ItemAdded -= onItemAdded; DaServerState.ItemStateChanged -= onItemState;
			DaServerState.ServerStateRemoved -= onRemoved;
		}
	}

	[Fact]
	public void DuplicateGroupNameAndUnknownItemHandleGiveOpcErrors()
	{
		var alive = true;
		try
		{
			var state = DaServerState.CreateForUa("s2", "тест", () => alive);
			var group = new DaGroupState(state, new OpcTestSource(), "g", 1000, true, 1, 0, 0, 0);
			state.AddGroup(group);
			// A second group with the same name in one session is refused, and the first group
			// stays the only one.
			var dup = Assert.Throws<COMException>(() => state.AddGroup(new DaGroupState(state, new OpcTestSource(), "g", 1000, true, 2, 0, 0, 0)));
			Assert.Equal(HResults.OPC_E_DUPLICATENAME, dup.ErrorCode);
			var bad = Assert.Throws<COMException>(() => group.RemoveServerItem(12345));
			Assert.Equal(HResults.OPC_E_INVALIDHANDLE, bad.ErrorCode);
			Assert.Single(state.Groups);
		}
		finally { alive = false; }
	}

	[Fact]
	public void DeadbandFiltersSmallChange()
	{
		var alive = true;
		try
		{
			var state = DaServerState.CreateForUa("s3", "тест", () => alive);
			// Deadband 10 with this group: going from 20 to 29 (a change of 9) is dropped, and 31
			// (a change of 11 from the kept 20) passes.
			var group = new DaGroupState(state, new OpcTestSource(), "g", 1000, false, 1, 0, 10, 0);
			var item = new DaItem(group, 1, "x", "x", null);
			item.OnData(new OpcValue(DateTime.UtcNow, 20.0, OpcQuality.Good));
			item.OnData(new OpcValue(DateTime.UtcNow, 29.0, OpcQuality.Good));
			Assert.Equal(20.0, item.LastValue.Value);
			item.OnData(new OpcValue(DateTime.UtcNow, 31.0, OpcQuality.Good));
			Assert.Equal(31.0, item.LastValue.Value);
		}
		finally { alive = false; }
	}
}
