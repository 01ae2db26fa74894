using System;
using System.Collections.Generic;
using Opc.Ua;
using Opc.Ua.Server;

namespace Dormevan.Opc.Ua {
  /// <summary>
  /// A UA data-change item fed by an HDA advise. The base class queues arriving values and Publish
  /// drains them.
  /// </summary>
  internal class UaHdaMonitoredItem: BaseHdaItemAdvising, IMonitoredItem, IDataChangeMonitoredItem {
    private uint id;
    private uint clientHandle;
    private TimestampsToReturn timestampsToReturn;
    private volatile ISubscription subscriptionCallback;
    private MonitoringMode monitoringMode;


    public UaHdaMonitoredItem(
      uint id,
      uint clientHandle,
      TimestampsToReturn timestampsToReturn,
      MonitoringMode monitoringMode,
      HdaServerState server,
      HdaItem hdaItem,
      DateTime startTime,
      TimeSpan updateInterval,
      int queueSize,
      bool discardOldest):
      base(server, hdaItem, startTime, updateInterval, queueSize, discardOldest) {
      // save parameters.
      this.id = id;
      this.clientHandle = clientHandle;
      this.timestampsToReturn = timestampsToReturn;
      this.monitoringMode = monitoringMode;
    }

    internal void Modify(
      uint clientHandle,
      TimestampsToReturn timestampsToReturn,
      MonitoringMode monitoringMode,
      TimeSpan updateInterval,
      int queueSize,
      bool discardOldest) {
      // The lock keeps the advise settings and the item fields consistent for Publish and the
      // result getters.
      lock(locker) {
        // modify the parameters for the underlying advise.
        base.Modify(updateInterval, queueSize, discardOldest);

        // modify monitored item parameters.
        this.clientHandle = clientHandle;
        this.timestampsToReturn = timestampsToReturn;
        this.monitoringMode = monitoringMode;
      }
    }

    // sets the monitoring mode and returns the previous one.
    internal MonitoringMode SetMonitoringMode(MonitoringMode monitoringMode) {
      lock(locker) {
        // check for existing mode.
        var previousMode = this.monitoringMode;

        // check for no change.
        if (previousMode == monitoringMode) {
          return previousMode;
        }

        // always send the first value after resuming.
        if (previousMode == MonitoringMode.Disabled) {
          lastReturnedValue = null;
        }

        this.monitoringMode = monitoringMode;

        // flush cached values when disabling.
        if (this.monitoringMode == MonitoringMode.Disabled) {
          values.Clear();
        }

        return previousMode;
      }
    }

    //========================================================================
    // IMonitoredItem implementation

    /// <summary>
    /// The node manager that created the monitored item (always null for this implementation).
    /// </summary>
    public INodeManager NodeManager { get { return null; } }

    /// <summary>
    /// The session that owns the subscription (always null for this implementation).
    /// </summary>
    public Session Session { get { return null; } }

    /// <summary>
    /// The id assigned to the monitored item.
    /// </summary>
    public uint Id { get { return id; } }

    /// <summary>
    /// The id assigned to subscription that owns the monitored item.
    /// </summary>
    public uint SubscriptionId {
      // Reads 0 until a subscription callback has been attached.
      get { return (subscriptionCallback == null) ? 0 : subscriptionCallback.Id; }
    }

    /// <summary>
    /// The client handle associated with the monitored item.
    /// </summary>
    public uint ClientHandle { get { return clientHandle; } }

    /// <summary>
    /// The callback to added notifications to the appropriate subscription.
    /// </summary>
    public ISubscription SubscriptionCallback {
      get { return subscriptionCallback; }
      set { subscriptionCallback = value; }
    }

    /// <summary>
    /// Tags the monitored item as belonging to a node manager (always null for this implementation).
    /// </summary>
    public object ManagerHandle { get { return null; } }

    /// <summary>
    /// What type of monitored item this is (always data change for this implementation).
    /// </summary>
    public int MonitoredItemType { get { return 1; } }


    /// <summary>
    /// Gets a value indicating whether there is notification data that is waiting to be sent to the client.
    /// </summary>
    public bool IsReadyToPublish {
      get {
        // True only while the base queue holds at least one value.
        return ((HdaItemAdvising)this).NumValuesInQueue > 0;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the monitored item is ready to report data to the client.
    /// </summary>
    public bool IsReadyToTrigger {
      // Triggering is not supported; the setter discards the value.
      get { return false; }
      set { }
    }

    /// <summary>
    /// Sets flag that indicates that all notifications in queue should be discarded and
    /// the last notification should be republished. Used to support the republish service.
    /// </summary>
    /// <remarks>Always false for this implementation.</remarks>
    public bool IsResendData { get { return false; } }

    /// <summary>
    /// Not supported for this implementation.
    /// </summary>
    public void SetupResendDataTrigger() {
    }

    /// <summary>
    /// Gets the monitoring mode.
    /// </summary>
    public MonitoringMode MonitoringMode { get { return monitoringMode; } }

    /// <summary>
    /// Gets the current sampling interval.
    /// </summary>
    public double SamplingInterval { get { return ((HdaItemAdvising)this).UpdateInterval.TotalMilliseconds; } }

    /// <summary>
    /// Gets the create results for the monitored item.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <returns>Any error.</returns>
    public ServiceResult GetCreateResult(out MonitoredItemCreateResult result) {
      // The lock makes the interval and queue size come from the same Modify call.
      lock(locker) {
        result = new MonitoredItemCreateResult();
        result.MonitoredItemId = this.Id;
        result.RevisedSamplingInterval = SamplingInterval;
        result.RevisedQueueSize = (uint)((HdaItemAdvising)this).QueueMaxSize;
        result.StatusCode = StatusCodes.Good;
        return result.StatusCode;
      }
    }

    /// <summary>
    /// Gets the modify results for the monitored item.
    /// </summary>
    /// <param name="result">The result.</param>
    /// <returns>Any error.</returns>
    public ServiceResult GetModifyResult(out MonitoredItemModifyResult result) {
      lock(locker) {
        result = new MonitoredItemModifyResult();
        result.RevisedSamplingInterval = SamplingInterval;
        result.RevisedQueueSize = (uint)((HdaItemAdvising)this).QueueMaxSize;
        result.StatusCode = StatusCodes.Good;
        return result.StatusCode;
      }
    }

    //========================================================================
    // IDataMonitoredItem implementation

    /// <summary>
    /// Always returns null for this implementation.
    /// </summary>
    public DataChangeFilter DataChangeFilter { get { return null; } }


    /// <summary>
    /// Not supported for this implementation.
    /// </summary>
    public void QueueValue(DataValue value, ServiceResult error) {
    }

    /// <summary>
    /// Adds any notifications that need to be published.
    /// </summary>
    /// <param name="context">The context.</param>
    /// <param name="notifications">The notifications.</param>
    /// <param name="diagnostics">The diagnostics.</param>
    /// <returns>True if the item has died and needs to be deleted.</returns>
    public bool Publish(
      OperationContext context,
      Queue<MonitoredItemNotification> notifications,
      Queue<DiagnosticInfo> diagnostics) {
      // Values are copied under the lock and converted outside it, so OnDataChange is not held up
      // during conversion.
      OpcValue[] valuesToReport;

      // atomically take the queued values.
      lock(locker) {
        // copy queued values.
        valuesToReport = values.ToArray();
        values.Clear();
      }

      // convert queued values and place in notification queue.
      foreach(OpcValue value in valuesToReport) {
        // The server timestamp is the publish time, not the time the value arrived.
        var dataValue = ComUtils.ConvertToDataValue(value, DateTime.UtcNow);
        var notification = new MonitoredItemNotification();
        notification.ClientHandle = clientHandle;
        notification.Value = dataValue;

        // The server timestamp is dropped unless Server or Both was requested. UA encodes
        // DateTime.MinValue as a null time.
        if (timestampsToReturn != TimestampsToReturn.Server &&
           timestampsToReturn != TimestampsToReturn.Both) {
          notification.Value.ServerTimestamp = DateTime.MinValue;
        }

        // The source timestamp is dropped unless Source or Both was requested.
        if (timestampsToReturn != TimestampsToReturn.Source &&
           timestampsToReturn != TimestampsToReturn.Both) {
          notification.Value.SourceTimestamp = DateTime.MinValue;
        }

        notifications.Enqueue(notification);
        // Each notification gets one diagnostics entry so the two queues stay aligned.
        diagnostics.Enqueue(null);
      }

      // update diagnostics.
      UpdateDiagnosticsOnSend(valuesToReport, null);
      // The item never reports itself as dead.
      return false;
    }

    /// <summary>
    /// Gets the transaction id (always 0 for this implementation).
    /// </summary>
    public override int TransactionId { get { return 0; } }

    /// <summary>
    /// The monitored item id doubles as the cancel handle.
    /// </summary>
    public override int CancelHandle { get { return (int)id; } }

    /// <summary>
    /// Called when a data change or update is pushed from the server.
    /// </summary>
    /// <param name="values">The values.</param>
    /// <param name="error">The error.</param>
    public override void OnDataChange(OpcValue[] values, Exception error) {
      // ignore values while monitoring is disabled.
      if (monitoringMode == MonitoringMode.Disabled) {
        // Values are dropped rather than held back, so resuming does not replay them.
        return;
      }

      // process arriving values.
      base.OnDataChange(values, error);
    }

    /// <summary>
    /// Does any processing required to send messages.
    /// </summary>
    public override void ProcessSend() { }

    public override void OnDataQueued() {
      // queue notification for timer.
      var callback = SubscriptionCallback;

      if (callback != null) {
        // Both ready-to-publish and notifications-available are signalled for every queued batch.
        callback.ItemReadyToPublish(this);
        callback.ItemNotificationsAvailable(this);
      }
    }
  }
}
