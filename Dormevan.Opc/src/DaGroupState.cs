/*
 * Holds one group's settings and its item table, and drives asynchronous reads and writes as
 * iterator sequences run by two static worker threads. ReadSequence and WriteSequence start one
 * async call per item, yield a wait handle until every item has reported, then call the completion
 * delegate. EnqueueSequence puts a sequence on a static queue. Run advances the sequence one step
 * and, through the thread pool, requeues it when the handle is signalled or after ten seconds.
 * OnTick polls sources that cannot push values and sends changed active items to its callback.
 */
namespace Dormevan.Opc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TorteBex.Library;
using TorteBex.Library.Collections;

public class DaGroupState
{
	// это у нас будет рабочая очередь при операции Read
	private static SharedQueue<IEnumerator<WaitHandle>> sequenceQueue = new SharedQueue<IEnumerator<WaitHandle>>();
	private static SharedQueue<IEnumerator<WaitHandle>> waitQueue = new SharedQueue<IEnumerator<WaitHandle>>();
	// этот объект никогда не выставляется; используется, когда последовательность не вернула объект ожидания
	static AutoResetEvent neverSignaledEvent = new AutoResetEvent(false);
	/// <summary>
	/// Both threads run the same loop on the same queue, so two sequences can advance at once. Each
	/// step is taken by whichever thread dequeues it.
	/// </summary>
	static AutoThread sequenceThread1 = new AutoThread("Рабочий поток 1", Run);
	static AutoThread sequenceThread2 = new AutoThread("Рабочий поток 2", Run);
  internal DaServerState ServerState;
  internal IOpcDataSource2 dataSource;
  internal DaGroup daGroup;
	// Имя группы.
	volatile string _Name;
	// Скорость обновления - устанавливается в стандарте 2.0 в DaGroup, 
	// но предварительно согласовывается в DaGroupState, с сервером В DaDataSource.
	internal volatile int UpdateRateMilliseconds;
	// Разрешение/запрещение обмена данными. 
	// Если группа неактива, то она не участвует в обмене данными.
	volatile bool isActive;
	// этот параметр не используется но присутствует в спецификации
	long timeBias;
	// PercentDeadband для группы. 
	volatile float percentDeadband;
	// LCID.
	int lcid;
	// Клиентский хэндл.
	volatile int clientHandle;
	// Серверный хэндл.
	volatile int _ServerHandle;
	// Разрешено ли сообщение об изменениях данных клиенту.
	volatile bool isEnabled;
	DateTime createTime = DateTime.UtcNow;
	volatile object lastCallbackTime;
	/// <summary>
	/// Maps server handles to items. Every access goes through serverItemsLocker, and the public
	/// views return copies.
	/// </summary>
	HandleCollection<DaItem> ServerItems = new HandleCollection<DaItem>();
	object serverItemsLocker = new object();
  /// <summary>
  /// OnTick atomically resets this flag to 0 before scanning the items, so a flag raised during the
  /// scan survives until the next tick.
  /// </summary>
  internal int IsChangeInValues;
  /// <summary>
  /// Counts polling reads in flight. OnTick starts a new poll only when the count is zero or below.
  /// </summary>
  int waitingForReadAnswer;
  DateTime lastUpdateTime = DateTime.MinValue;

  public DaGroupState(DaServerState serverState, IOpcDataSource2 dataSource, string name, int updateRateMilliseconds,
    bool isActive, int clientHandle, long timeBias, float percentDeadband, int lcid)
  {
    ServerState = serverState;
    this.dataSource = dataSource;
    this.Name = name;
    // The rate is clamped to MinimalUpdateRate: a request of 250 becomes 1000, while 5000 stays
    // 5000.
    this.UpdateRateMilliseconds = Math.Max(updateRateMilliseconds, (int)DaGroup.MinimalUpdateRate.TotalMilliseconds);
    this.isActive = isActive;
    this.clientHandle = clientHandle;
    this.timeBias = timeBias;
    this.percentDeadband = percentDeadband;
    this.lcid = lcid;
    isEnabled = true;
  }

  public string Name { get => _Name;
internal    set => _Name = value; }

  public TimeSpan UpdateRate => TimeSpan.FromMilliseconds(UpdateRateMilliseconds);

  public bool IsActive { get => isActive;
internal    set => isActive = value; }

  internal long TimeBias { get => timeBias;
    set => timeBias = value; }

  public float PercentDeadband { get => percentDeadband;
internal    set => percentDeadband = value; }

  internal int Lcid { get => lcid;
    set => lcid = value; }

  public int ClientHandle { get => clientHandle;
internal    set => clientHandle = value; }

  public int ServerHandle { get => _ServerHandle;
internal    set => _ServerHandle = value; }

  public bool IsEnabled { get => isEnabled;
internal    set => isEnabled = value; }

  public DateTime CreateTime => createTime;

  /// <summary>
  /// The time is stored boxed because a DateTime field cannot be volatile. It is null until the
  /// first change callback fires.
  /// </summary>
  public DateTime? LastCallbackTime => lastCallbackTime as DateTime?;

  public DaItem[] Items
  {
    get
    {
      lock (serverItemsLocker)
        return ServerItems.Items.ToArray();
    }
  }

  public int AddServerItem(DaItem serverItem)
  {
    int serverHandle;
    lock (serverItemsLocker)
    {
      serverHandle = ServerItems.Add(serverItem);
      serverItem.ServerHandle = serverHandle;
    }
    // The notification runs outside the lock, after the item already has its handle.
    ServerState.FireItemAdded(serverItem);
    return serverHandle;
  }

  public DaItem RemoveServerItem(int serverHandle)
  {
    DaItem item;
    lock (serverItemsLocker)
    {
      // An unknown handle throws the invalid-handle exception, which FindItems turns into a
      // per-item error code.
      if (!ServerItems.Contains(serverHandle))
				throw OpcExceptions.InvalidHandleException(serverHandle);
      item = ServerItems.GetAndRemove(serverHandle);
    }
    ServerState.FireItemRemoved(item);
		return item;
  }

  internal DaItem GetItemByServerHandle(int serverHandle)
  {
    lock (serverItemsLocker)
    {
      if (!ServerItems.Contains(serverHandle))
				throw OpcExceptions.InvalidHandleException(serverHandle);
      return ServerItems[serverHandle];
    }
  }

  internal List<DaItem> FindAllActiveItems()
  {
    List<DaItem> items = GetServerItems();
    // Filtering works on a copy, so the item table is not locked while each IsActive is read.
    items.RemoveAll(item => !item.IsActive);
    return items;
  }

  private List<DaItem> GetServerItems()
  {
    List<DaItem> items;
    lock (serverItemsLocker)
      items = new List<DaItem>(ServerItems.Items);
    return items;
  }

  internal List<DaItem> SelectServerItems(Predicate<DaItem> match)
  {
    List<DaItem> items = new List<DaItem>();
    lock (serverItemsLocker)
      foreach (DaItem item in ServerItems.Items)
        if (match(item))
          items.Add(item);
    return items;
  }

  internal void OnTick(Executter<List<OpcValueForCallback>> fireCallback)
  {
    if (!this.IsActive)
      return;
    // Polling applies only to sources that cannot advise. With a 1 s rate, a tick 0.5 s after the
    // last poll does nothing, and one at 1 s starts a read unless the previous poll is still
    // pending.
    if (!dataSource.CanAdvise && this.IsEnabled && waitingForReadAnswer <= 0 && (lastUpdateTime + this.UpdateRate <= DateTime.UtcNow))
    {
      lastUpdateTime = DateTime.UtcNow;
      var serverItems =  this.FindAllActiveItems();
      Executter<OpcValueForCallback[]> readComplete = delegate(OpcValueForCallback[] valuesForCallback)
      {
        Interlocked.Decrement(ref waitingForReadAnswer);
      };
      EnqueueSequence(ReadSequence(serverItems, readComplete));
			// The counter is incremented after enqueueing. If the read finishes first, the count
			// drops to -1 and then returns to 0, which the <= 0 test still treats as idle.
			Interlocked.Increment(ref waitingForReadAnswer);
    }
    
		// Each item's IsChanged is cleared as it is selected, so a change is reported once.
		if (fireCallback != null && this.IsEnabled && Interlocked.Exchange(ref this.IsChangeInValues, 0) != 0)
    {
      var changedItems = this.SelectServerItems(item => item.IsActive && Interlocked.Exchange(ref item.IsChanged, 0) != 0);
      if (changedItems.Count > 0)
      {
        // Changed items are reported with their cached last value and error 0.
        List<OpcValueForCallback> valuesForCallback = changedItems.ConvertAll(serverItem => new OpcValueForCallback(serverItem.ClientHandle, serverItem.LastValue, 0));
        fireCallback(valuesForCallback);
        lastCallbackTime = DateTime.UtcNow;
      }
    }
  }

  /// <summary>
  /// On the first MoveNext, this iterator issues all async reads; after that, each step checks
  /// whether every item has answered and otherwise yields the event. Callbacks may run on other
  /// threads, so the list is locked and the event is set after each add. An AutoResetEvent keeps a
  /// signal that arrives before the wait is registered.
  /// </summary>
  internal IEnumerator<WaitHandle> ReadSequence(ICollection<DaItem> serverItems, Executter<OpcValueForCallback[]> onRead)
  {
    List<OpcValueForCallback> valuesForCallback = new List<OpcValueForCallback>();
    object locker = new object();
    AutoResetEvent wakeupEvent = new AutoResetEvent(false);
    foreach (DaItem item in serverItems)
    {
      int clientHandle = item.ClientHandle;
			AsyncReadCallback onReadItem = delegate(OpcValue opcValue, Exception error)
      {
        int hr = OpcHlp.GetHRForException(error);
        OpcValueForCallback valueForCallback = new OpcValueForCallback(clientHandle, opcValue, hr);
        lock (locker)
          valuesForCallback.Add(valueForCallback);
        // The item's cached value is updated only when a value arrived.
        if (opcValue != null)
          item.OnData(opcValue);
        wakeupEvent.Set();
      };
      try
      {
        dataSource.AsyncRead(item.ItemHandle, onReadItem);
      }
      catch (Exception error)
      {
        TraceHlp2.WriteException(error);
        // A synchronous throw is recorded as that item's result, so the count still reaches the
        // total and the sequence can finish.
        onReadItem(null, error);
      }
    }
    // With no items, 0 >= 0 holds at once, so onRead receives an empty array on the first step.
    while (true)
    {
      lock (locker)
        if (valuesForCallback.Count >= serverItems.Count)
          break;
      yield return wakeupEvent;
    }
    onRead(valuesForCallback.ToArray());
  }

  /// <summary>
  /// Follows the same pattern as ReadSequence, but each result carries no value, only the write's
  /// HRESULT.
  /// </summary>
  internal IEnumerator<WaitHandle> WriteSequence(int dwTransactionID, ICollection<DaItemValue> serverItemValues, 
    Executter<OpcValueForCallback[]> onWrite)
  {
    List<OpcValueForCallback> valuesForCallback = new List<OpcValueForCallback>();
    object locker = new object();
    AutoResetEvent wakeupEvent = new AutoResetEvent(false);
    foreach(DaItemValue serverItemValue in serverItemValues)
    {
      int clientHandle = serverItemValue.ServerItem.ClientHandle;
	    AsyncWriteCallback onWriteItem = delegate(Exception error)
      {
        int hr = OpcHlp.GetHRForException(error);
        OpcValueForCallback valueForCallback = new OpcValueForCallback(clientHandle, null, hr);
        lock (locker)
          valuesForCallback.Add(valueForCallback);
        wakeupEvent.Set();
      };
      try
      {
        dataSource.AsyncWrite(serverItemValue.ServerItem.ItemHandle, serverItemValue.Value, onWriteItem);
      }
      catch (Exception error)
      {
	      TraceHlp2.WriteException(error);
	      onWriteItem(error);
      }
    }
    while (true)
    {
      lock (locker)
        if (valuesForCallback.Count >= serverItemValues.Count)
          break;
      yield return wakeupEvent;
    }
    onWrite(valuesForCallback.ToArray());
  }

	internal static void EnqueueSequence(IEnumerator<WaitHandle> sequence)
	{
		sequenceQueue.Enqueue(sequence);
	}

  private static void Run()
  {
		while (true)
    {
      // Blocks until a sequence is available.
      var sequence = sequenceQueue.DequeueOrWait();
      try
      {
        // A false MoveNext ends the sequence, and it is not requeued. A null yield waits on
        // neverSignaledEvent, so that step resumes only through the ten-second timeout. The
        // registration is one-shot, and its callback requeues the sequence whether the handle
        // fired or timed out.
        if (sequence.MoveNext())
          ThreadPool.RegisterWaitForSingleObject(sequence.Current ?? neverSignaledEvent,
            new WaitOrTimerCallback((object a, bool c) => sequenceQueue.Enqueue(sequence)), null,
					TimeSpan.FromSeconds(10), true);
      }
      catch (Exception e)
      {
				// A throwing sequence is logged and disposed, and it is never requeued, so its
				// completion delegate is not called.
				TraceHlp2.WriteException(e);
        sequence.Dispose();
      }
    }
  }
}
