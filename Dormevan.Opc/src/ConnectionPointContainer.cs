using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using TorteBex.Library;
using IEnumConnections = System.Runtime.InteropServices.ComTypes.IEnumConnections;

namespace Dormevan.Opc
{
	//=============================================================================
	// ConnectionPointContainer

	/////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// IConnectionPointContainer
	/// </summary>
	public class ConnectionPointContainer : IConnectionPointContainer
	{
		/// <summary>
		/// Guards the connection point map; every access to it takes this lock.
		/// </summary>
		object sync = new object();
		
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Constructor
		/// </summary>
		/// <remarks>
		/// Constructor
		/// </remarks>
		protected ConnectionPointContainer()
		{
		}

		/// <summary>
		/// One point per interface id; the map is read and written only under sync.
		/// </summary>
		Dictionary<Guid, ConnectionPoint> m_connectionPoints = new Dictionary<Guid, ConnectionPoint>();
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// RegisterInterface
		/// </summary>
		/// <param name="iid"></param>
		/// <remarks>
		/// Called to register a connection point with the container
		/// </remarks>
		protected void RegisterInterface(Guid iid)
		{
			// Registering the same iid again replaces the existing point, dropping any callback
			// advised on it.
			lock (sync)
				m_connectionPoints[iid] = new ConnectionPoint(iid, this);
		}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// UnregisterInterface
		/// </summary>
		/// <param name="iid"></param>
		/// <remarks>
		/// Called to unregister a connection point with the container
		/// </remarks>
		protected void UnregisterInterface(Guid iid)
		{
			// Removing an id that is not registered does nothing. A point already handed out keeps
			// its sink; only the container stops finding it.
			lock (sync)
				m_connectionPoints.Remove(iid);
		}
		/// <summary>
		/// Lets a subclass fetch the advised sink for an interface without going through COM.
		/// </summary>
		protected object FindCallback(Guid iid)
		{
			ConnectionPoint connectionPoint = FindConnectionPoint(iid);
			if (connectionPoint == null)
				return null;
			// Null when no point is registered for the iid or no sink is currently advised.
			return connectionPoint.Callback;
		}

		public T FindCallback<T>() where T : class
		{
			// The lookup key is the GUID of T, so T must be the callback interface registered with
			// RegisterInterface.
			return FindCallback(typeof(T).GUID) as T;
		}

		public T GetCallback<T>() where T : class
		{
			var callback = FindCallback<T>();
			// 0x80040200 is CONNECT_E_NOCONNECTION, the same code FindConnectionPoint and Unadvise
			// return.
			if (callback == null)
				throw new COMException("CONNECT_E_NOCONNECTION: " + typeof(T).FullName, unchecked((int)0x80040200));
			return callback;
		}

		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// EnumConnectionPoints
		/// </summary>
		/// <param name="ppenum">out IEnumConnectionPoints ppenum</param>
		/// <remarks>
		/// standard implementation of EnumConnectionPoints
		/// </remarks>
		public void EnumConnectionPoints(out IEnumConnectionPoints ppenum)
		{
			// Any exception is traced and rethrown with throw;, so the COM caller still gets the
			// original HRESULT and stack.
			try
			{
				lock (sync)
					ppenum = new EnumConnectionPoints(new List<ConnectionPoint>(m_connectionPoints.Values).ToArray());
			}
			catch(Exception e) {TraceHlp2.WriteException(e); throw;}
		}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// FindConnectionPoint
		/// </summary>
		/// <param name="riid">[in] const IID& riid</param>
		/// <param name="ppCP">[out] IConnectionPoint** ppCP</param>
		/// <remarks>
		/// standard implementation of FindConnectionPoint
		/// </remarks>
		/// 
		public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
		{
			try
			{
				ConnectionPoint connectionPoint = FindConnectionPoint(riid);
				// An unknown iid is reported to COM as CONNECT_E_NOCONNECTION rather than
				// returning a null pointer.
				if (connectionPoint == null)
					throw Marshal.GetExceptionForHR(unchecked((int)0x80040200));

				// The same point instance kept in the map is handed out, so all clients share its
				// single sink.
				ppCP = connectionPoint;
			}
			catch(Exception e) {TraceHlp2.WriteException(e); throw;}
		}

		/// <summary>
		/// The lock covers only the lookup; the returned point is used outside it and has its own
		/// lock.
		/// </summary>
		private ConnectionPoint FindConnectionPoint(Guid iid)
		{
			ConnectionPoint connectionPoint;
			lock (sync)
				m_connectionPoints.TryGetValue(iid, out connectionPoint);
			return connectionPoint;
		}

		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// OnAdvise
		/// </summary>
		/// <param name="riid"></param>
		/// <remarks>
		/// Called when a connectionpoint is created.  Some users of this class need
		/// that notification.
		/// </remarks>
		public virtual void OnAdvise(Guid riid){}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// OnUnadvise
		/// </summary>
		/// <param name="riid"></param>
		/// <remarks>
		/// Called when a connectionpoint is removed.  Some users of this class need
		/// that notification.
		/// </remarks>
		public virtual void OnUnadvise(Guid riid) {}
	}

	//=============================================================================
	// ConnectionPoint

	/////////////////////////////////////////////////////////////////////////////
	/// <summary>
	/// IConnectionPoint
	/// </summary>
	public class ConnectionPoint : IConnectionPoint
	{
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="iid"></param>
		/// <param name="container"></param>
		/// <remarks>
		/// Constructor
		/// </remarks>
		public ConnectionPoint(Guid iid,ConnectionPointContainer container)
		{
			m_interface = iid;
			// The container is kept for GetConnectionPointContainer and for the OnAdvise and
			// OnUnadvise notifications.
			m_container = container;
		}

		object sync = new object();

		/// <summary>
		/// The sink is read under the point's own lock so a concurrent Advise or Unadvise never
		/// gives a half-updated view.
		/// </summary>
		public object Callback
		{
			get
			{
				lock (sync)
					return m_callback;
			}
		}

		/// <summary>
		/// True while a sink is advised; false again after a matching Unadvise.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				lock (sync)
					return m_callback != null;
			}
		}

		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// GetConnectionInterface
		/// </summary>
		/// <param name="pIID">[out] IID* pIID</param>
		/// <remarks>
		/// standard IConnectionPoint implementation
		/// </remarks>
		public void GetConnectionInterface(out Guid pIID)
		{
			pIID = m_interface;
		}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// GetConnectionPointContainer
		/// </summary>
		/// <param name="ppCPC">[out] IConnectionPointContainer** ppCPC</param>
		/// <remarks>
		/// standard IConnectionPoint implementation
		/// </remarks>
		public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC)
		{
			ppCPC = m_container;
		}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Advise
		/// </summary>
		/// <param name="pUnkSink">[in] IUnknown* pUnkSink</param>
		/// <param name="pdwCookie">[out] DWORD* pdwCookie</param>
		/// <remarks>
		/// standard IConnectionPoint implementation
		/// </remarks>
		public void Advise(object pUnkSink,out int pdwCookie)
		{
			try 
			{
				// 0x80070057 is E_INVALIDARG; a null sink is refused before anything changes.
				if (pUnkSink == null)
					throw Marshal.GetExceptionForHR(unchecked((int)0x80070057));

				// The check and the set happen under one lock, so two concurrent Advise calls
				// cannot both succeed.
				lock (sync)
				{
					// Only one sink per point; a second Advise fails with 0x80040201 until the
					// first is removed.
					if (m_callback!=null)
						throw Marshal.GetExceptionForHR(unchecked((int)0x80040201));

					m_callback = pUnkSink;
					// Each Advise gets a new cookie, and only the latest cookie is accepted by
					// Unadvise; e.g. after two advise and unadvise rounds the live cookie is 2 and
					// 1 is refused.
					pdwCookie = ++m_cookie;
				}
			
				// The container is notified outside the lock so an override can call back into
				// this point without deadlocking on the same lock.
				m_container.OnAdvise(m_interface);
			}
			catch(Exception e) {TraceHlp2.WriteException(e); throw;}
		}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// Unadvise
		/// </summary>
		/// <param name="dwCookie">[in] DWORD dwCookie</param>
		/// <remarks>
		/// standard IConnectionPoint implementation
		/// </remarks>
		public void Unadvise(int dwCookie)
		{
			try 
			{
				// The cookie check and the clearing share the lock with Advise, so an Unadvise
				// cannot clear a sink advised after the cookie was checked.
				lock (sync)
				{
					// A stale cookie or a point with no sink fails with CONNECT_E_NOCONNECTION and
					// leaves the state unchanged.
					if (m_cookie != dwCookie || m_callback == null)
						throw Marshal.GetExceptionForHR(unchecked((int)0x80040200));

					m_callback = null;
				}

				// As in Advise, the container is told outside the lock, after the sink has been
				// cleared.
				m_container.OnUnadvise(m_interface);
			}
			catch(Exception e) {TraceHlp2.WriteException(e); throw;}
		}
		/////////////////////////////////////////////////////////////////////////////
		/// <summary>
		/// EnumConnections
		/// </summary>
		/// <param name="ppenum">[out] IEnumConnections** ppenum</param>
		/// <remarks>
		/// standard IConnectionPoint implementation
		/// </remarks>
		public void EnumConnections(out IEnumConnections ppenum)
		{
			// 0x80004001 is E_NOTIMPL; connections cannot be enumerated.
			throw Marshal.GetExceptionForHR(unchecked((int)0x80004001));
		}

		//=============================================================================

		Guid m_interface;
		ConnectionPointContainer m_container;
		object m_callback;
		/// <summary>
		/// Starts at 0, so the first Advise on a point returns cookie 1; Unadvise never resets it.
		/// </summary>
		int m_cookie = 0;
	}
}
