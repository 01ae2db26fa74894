namespace Dormevan.IO.Lapb
{
	/// <summary>
	/// Callbacks from a wrapped LAPB link to its stream, as LapbConnectionStream2 takes them.
	/// </summary>
	internal interface ILapbCallbacksWrapper
	{
		void connectConfirmation();
		void connectIndication();
		void dataIndication(byte[] buffer);
		void dataTransmit(byte[] buffer);
		/// <summary>
		/// Confirmation answers a local disconnect request. Indication reports a disconnect started
		/// by the peer or by a failure.
		/// </summary>
		void disconnectConfirmation(int reason);
		void disconnectIndication(int reason);
	}
}
