/*
 * Builds a ServerState snapshot by projecting every live HDA and DA session into the diagnostic
 * data classes. HDA sessions come from HdaServerState.AllServerStates and DA sessions from
 * DaServerState.AllServerStates. Each session's counts are computed from its own lists, and the
 * server totals are then summed from those session counts, so the totals match the arrays
 * returned. Values pass through GetOpcValueState to become text.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Dormevan.Opc.Diagnostics;

public static class ServerStateCollector
{
    public static ServerState CollectAllState()
    {
        // For web sessions, the item list, cancel id and server handles are left null, and the
        // transaction id comes from the item's client handle string. Other sessions list their
        // items ordered by server handle and show the transaction and cancel handles as text.
        // Advisings are ordered by item id. A session's NumValuesReturned is the sum over its
        // advisings, so advisings with 10 and 25 give 35.
        var hdaSessions = HdaServerState.AllServerStates.Select(session => new HdaSessionState
        {
            ClientName = session.ClientName,
            SessionNumber = session.ServerNumber,
            SessionId = session.WebSessionId,
            SessionStartTime = session.CreateTime,
            CurrentCounts = new()
            {
                ItemHandleCount = session.Items.Length,
                AdvisingCount = session.Advisings.Length,
                NumValuesReturned = session.Advisings.Select(advising => advising.NumValuesReturned).Sum()
            },

            Items = session.IsWebSession ? null : session.Items.Select(item => new CommonItemState
            {
                ClientHandle = item.ClientHandle,
                ServerHandle = item.ServerHandle,
                ItemId = item.ItemId
            }).OrderBy(item => item.ServerHandle).ToArray(),

            HdaAdvisings = session.Advisings.Select(advising => new HdaAdvisingState
            {
                TransactionId = session.IsWebSession ? advising.Item.ClientHandleString : advising.TransactionId.ToString(),
                CancelId = session.IsWebSession ? null : advising.CancelHandle.ToString(),
                CreateTime = advising.CreateTime,
                LastCallbackTime = advising.LastCallbackTime,
                StartTime = advising.StartTime,
                UpdateInterval = advising.UpdateInterval,
                NumValuesReturned = advising.NumValuesReturned,
                LastReturnedValue = GetOpcValueState(advising.LastReturnedValue),
                NumValuesInQueue = advising.NumValuesInQueue,
                ItemId = advising.Item.ItemId,
                ItemServerHandles = session.IsWebSession ? null : new[] { advising.Item.ServerHandle }
            }).OrderBy(advising => advising.ItemId).ToArray()
        }).ToArray();

        // Groups are built first so the session's ItemHandleCount can be summed from the group
        // counts. SessionId is not set for DA sessions. Items within each group are ordered by
        // item id.
        var daSessions = DaServerState.AllServerStates.Select(session =>
        {
            var groups = session.Groups.Select(groupState => new DaGroupState
            {
                Name = groupState.Name,
                ServerHandle = groupState.ServerHandle,
                ClientHandle = groupState.ClientHandle,
                UpdateRate = groupState.UpdateRate,
                IsActive = groupState.IsActive,
                Deadband = groupState.PercentDeadband,
                IsEnabled = groupState.IsEnabled,
                CreateTime = groupState.CreateTime,
                LastCallbackTime = groupState.LastCallbackTime,

                CurrentCounts = new()
                {
                    ItemHandleCount = groupState.Items.Length
                },

                DaItems = groupState.Items.Select(item => new DaItemState
                {
                    ClientHandle = item.ClientHandle,
                    ServerHandle = item.ServerHandle,
                    ItemId = item.ItemId,
                    IsActive = item.IsActive,
                    LastValue = GetOpcValueState(item.LastValue),
                }).OrderBy(item => item.ItemId).ToArray()
            }).ToArray();

            return new DaSessionState
            {
                ClientName = session.ClientName,
                SessionNumber = session.ServerNumber,
                SessionStartTime = session.CreateTime,
                CurrentCounts = new()
                {
                    GroupCount = session.Groups.Length,
                    ItemHandleCount = groups.Select(group => group.CurrentCounts.ItemHandleCount).Sum()
                },

                DaGroups = groups
            };
        }).ToArray();

        // Totals sum the session counts. For example, two DA sessions with 2 and 3 groups holding
        // 10 and 4 items give SessionCount 2, GroupCount 5 and ItemHandleCount 14.
        return new()
        {
            HdaSessions = hdaSessions,

            HdaCurrentTotalCounts = new()
            {
                SessionCount = hdaSessions.Length,
                ItemHandleCount = hdaSessions.Select(session => session.CurrentCounts.ItemHandleCount).Sum(),
                AdvisingCount = hdaSessions.Select(session => session.CurrentCounts.AdvisingCount).Sum(),
                NumValuesReturned = hdaSessions.Select(session => session.CurrentCounts.NumValuesReturned).Sum(),
            },

            DaSessions = daSessions,

            DaCurrentTotalCounts = new()
            {
                SessionCount = daSessions.Length,
                GroupCount = daSessions.Select(session => session.CurrentCounts.GroupCount).Sum(),
                ItemHandleCount = daSessions.Select(session => session.CurrentCounts.ItemHandleCount).Sum()
            }
        };
    }

    /// <summary>
    /// A null value stays null. Otherwise the value is formatted with the invariant culture, so 1.5
    /// is written as 1.5 and never as 1,5, whatever the server locale.
    /// </summary>
    private static OpcValueState GetOpcValueState(OpcValue opcValue)
    {
        if (opcValue == null)
            return null;

        return new OpcValueState
        {
            Value = Convert.ToString(opcValue.Value, CultureInfo.InvariantCulture),
            TimeStamp = opcValue.TimeStamp,
            Quality = opcValue.Quality
        };
    }
}
