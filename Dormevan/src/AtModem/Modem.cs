/*
 * Drives an AT-command modem over an ISerialPort: setup, dialing or answering, waiting for RING,
 * spotting a dropped call on DSR/CTS, hanging up, and querying GSM details. Every exchange goes
 * through MakeRawCommand. It flushes input, writes the command, accepts a blank line or echo, and
 * gathers lines until caller-supplied predicates classify one as success, no-connection or error.
 * Init sets the baud rate, line ending and isGsm, which later calls depend on. Dial and Answer
 * snapshot DSR/CTS before connecting and compare them after, and IsConnected and Disconnect rely
 * on that result. Public operations report ModemState through the callback and restore a resting
 * state in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.AtModem
{
	/// <summary>
	/// Holds the port exclusively for one call at a time; every operation blocks on reads, writes
	/// and Thread.Sleep.
	/// </summary>
	public class Modem : IDisposable
	{
		/// <summary>
		/// Fallback used when a constructor gets a null trace source; at level Information the
		/// TraceInformation calls here are emitted.
		/// </summary>
		public static readonly TraceSource DefaultTraceSource = new TraceSource("Dormevan.AtModem", SourceLevels.Information);
		/// <summary>
		/// Fallback so every member can call modemStatusCallback without null checks.
		/// </summary>
		public static readonly IModemStatusCallback NullStatusCallback = new NullModemStatusCallback();
		private readonly ISerialPort serialPort;
		private readonly ModemSettings settings;
		private readonly TraceSource traceSource;
		private readonly IModemStatusCallback modemStatusCallback;
		/// <summary>
		/// Set only by Init: true when AT+CMEE=2 succeeds. It gates the AT+CEER query and
		/// registration checks after a failed connect, and the GSM branch of GetModemInfo.
		/// </summary>
		private bool isGsm;
		/// <summary>
		/// Raised when ATD/ATA returns CONNECT, or when ATD times out. Cleared by Disconnect or
		/// when IsConnected sees a signaling line drop.
		/// </summary>
		private bool connected;
		/// <summary>
		/// Copied at construction so ReportError can name the port without touching serialPort.
		/// </summary>
		private string serialPortName;
		// DSR/CTS
		private bool dsrHoldingBeforeConnect;
		/// <summary>
		/// Both snapshots are written by SaveDsrAndCtsState_BeforeConnect and read once by
		/// GuessDsrOrCtsIsSignaling_AfterConnect.
		/// </summary>
		private bool ctsHoldingBeforeConnect;
		/// <summary>
		/// True only for a line that was low before the connect and high after it. Example: DSR 0
		/// before and 1 after gives true; DSR 1 both times gives false, since that line tells
		/// nothing about the call.
		/// </summary>
		private bool isDsrSignaling;
		private bool isCtsSignaling;

		//----------------------------------------------------------------------
		private static readonly Dictionary<char, char> ValidPhoneChars = 
			new[] { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', '*', '#', '+', 'a', 'b', 'c', ',', 't', 'p', '!', 'w', '@' }.ToDictionary(c => c);

		/// <summary>
		/// Terminal lines are matched exactly after Trim; a line such as "OK " still matches
		/// because MakeRawCommand trims it first.
		/// </summary>
		private static readonly string[] okAnswers = { "OK" };
		/// <summary>
		/// Exact terminal lines for an attempt that ended without success; the callers treat them
		/// the same way as error replies.
		/// </summary>
		private static readonly string[] noAnswers = { "NO CARRIER", "BUSY", "NO DIALTONE", "RING", "NO ANSWER" };
		/// <summary>
		/// Lines starting with "+CME ERROR" are added to this set inside each error predicate, so
		/// verbose CMEE=2 texts count as errors too.
		/// </summary>
		private static readonly string[] errorAnswers = { "ERROR" };

		/// <summary>
		/// Threshold for IsRemoteModemProblem: a failed connect that took longer than this is
		/// classed as a remote-side problem.
		/// </summary>
		private static readonly TimeSpan remoteModemProblemCheckTimeout = TimeSpan.FromSeconds(3);

		/// <summary>
		/// The fixed seed gives the same draw sequence on every process start; the only use is the
		/// 1% restart draw in CheckModemHungUp.
		/// </summary>
		[SuppressMessage("Microsoft.Security", "CA5394:DoNotUseInsecureRandomness", Justification = "No security checks, required.")]
		private static readonly Random random = new Random(0);

		/// <summary>
		/// Holds the three comma-separated numbers of a "+CEER: a,b,c" reply, in the order
		/// FindExtendedGsmErrorCode reads them.
		/// </summary>
		[SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Nested struct."), SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "Nested struct.")]
		private struct CeerCode
		{
			public int LocationId; // Диапазон значений 0..15.
			public int ReasonCode;
			public int ReleaseCause; // Диапазон значений 0..127.

			public CeerCode(int locationId, int reasonCode, int releaseCause)
			{
				this.LocationId = locationId;
				this.ReasonCode = reasonCode;
				this.ReleaseCause = releaseCause;
			}
		}

		/// <summary>
		/// Dictionary used as a set of location-8 reason codes that IsRemoteModemProblem counts as
		/// remote-side; for example 17 is "User busy" and 18 is "No user responding" in the table
		/// below.
		/// </summary>
		static readonly Dictionary<int, int> gsmRemoteModemProblem_Location8ReasonCodes = new[] { 1, 16, 17, 18, 19, 21, 22, 28, 29 }.ToDictionary(code => code);
		/// <summary>
		/// Two-level lookup from location id to reason code to text, read by
		/// FindExtendedGsmErrorDescription. Example: "+CEER: 8,17,0" yields "User busy". Any
		/// location other than 4 or 8 has no entry.
		/// </summary>
		static readonly Dictionary<int, Dictionary<int, string>> GsmErrorDescriptions = new[]
		{
			new
			{
				Location = 4, // Condition: CM service rejected. MM connection rejected (indicated by Mobility management, MM). Possible answer to a CM-service request from a mobile, including a call establishment request.
				Codes = new[]
				{
					new { Code = 2, Description = "IMSI unknown in HLR" },
					new { Code = 3, Description = "Illegal MS" },
					new { Code = 4, Description = "IMSI unknown in VLR" },
					new { Code = 5, Description = "IMEI not accepted" },
					new { Code = 6, Description = "Illegal ME" },
					new { Code = 11, Description = "PLMN not allowed" },
					new { Code = 12, Description = "Location Area not allowed" },
					new { Code = 13, Description = "Roaming not allowed in this location area" },
					new { Code = 17, Description = "Network failure" },
					new { Code = 22, Description = "Congestion" },
					new { Code = 32, Description = "Service option not supported" },
					new { Code = 33, Description = "Requested service option not subscribed" },
					new { Code = 34, Description = "Service option temporarily out of order" },
					new { Code = 38, Description = "Call cannot be identified" },
					new { Code = 95, Description = "Semantically incorrect message" },
					new { Code = 96, Description = "Invalid mandantory information" },
					new { Code = 97, Description = "Message type non-existent or not implemented" },
					new { Code = 98, Description = "Message not compatible with protocol state" },
					new { Code = 99, Description = "Information element non-existent or not implemented" },
					new { Code = 100, Description = "Conditional information element error" },
					new { Code = 101, Description = "Messages not compatible with protocol state" },
					new { Code = 111, Description = "Protocol error, unspecified" },
					new { Code = 7, Description = "GPRS services not allowed" },
					new { Code = 8, Description = "GPRS services not allowed in combination with non-GPRS services" },
					new { Code = 9, Description = "MS identity cannot be identified by the network" },
					new { Code = 10, Description = "Implicitly detached" },
					new { Code = 14, Description = "GPRS services not allowed in current PLMN" },
					new { Code = 16, Description = "MSC temporarily unreachable" },
				}.ToDictionary(c => c.Code, c => c.Description)
			},
			new
			{
				Location = 8, // Condition: No selected user responding. IS terminating call with de-or activation pending with MC (indicated by call control, CC). Possible answer to call establishment or IP AT+CGDATA command.
				Codes = new[]
				{
					new { Code = 0, Description = "No error" },
					new { Code = 1, Description = "Unassigned (unallocated) number" },
					new { Code = 3, Description = "No route to destination" },
					new { Code = 6, Description = "Channel unacceptable" },
					new { Code = 8, Description = "Operator determined barring" },
					new { Code = 16, Description = "Normal call clearing" },
					new { Code = 17, Description = "User busy" },
					new { Code = 18, Description = "No user responding" },
					new { Code = 19, Description = "User alerting, no answer" },
					new { Code = 21, Description = "Call rejected" },
					new { Code = 22, Description = "Number changed" },
					new { Code = 25, Description = "Pre-emption" },
					new { Code = 26, Description = "Non-selected user clearing" },
					new { Code = 27, Description = "Destination out of order" },
					new { Code = 28, Description = "Invalid number format (incomplete number)" },
					new { Code = 29, Description = "Facility rejected" },
					new { Code = 30, Description = "Response to STATUS ENQUIRY" },
					new { Code = 31, Description = "Normal, unspecified" },
					new { Code = 34, Description = "No circuit/channel available" },
					new { Code = 38, Description = "Network out of order" },
					new { Code = 41, Description = "Temporary failure" },
					new { Code = 42, Description = "Switching equipment congestion" },
					new { Code = 43, Description = "Access information discarded" },
					new { Code = 44, Description = "Requested circuit/channel not available" },
					new { Code = 47, Description = "Resource unavailable, unspecified" },
					new { Code = 49, Description = "Quality of service unavailable" },
					new { Code = 50, Description = "Requested facility not subscribed" },
					new { Code = 55, Description = "Incoming calls barred within the CUG" },
					new { Code = 57, Description = "Bearer capability not authorized" },
					new { Code = 58, Description = "Bearer capability presently not available" },
					new { Code = 63, Description = "Service or option not available, unspecified" },
					new { Code = 65, Description = "Bearer service not implemented" },
					new { Code = 68, Description = "ACM equal or greater than ACMmax" },
					new { Code = 69, Description = "Requested facility not implemented" },
					new { Code = 70, Description = "Only restricted digital information bearer capability is available" },
					new { Code = 79, Description = "Service or option not implemented, unspecified" },
					new { Code = 81, Description = "Invalid transaction identifier value" },
					new { Code = 87, Description = "User not member of CUG" },
					new { Code = 88, Description = "Incompatible destination" },
					new { Code = 91, Description = "Invalid transit network selection" },
					new { Code = 95, Description = "Semantically incorrect message" },
					new { Code = 96, Description = "Invalid mandantory information" },
					new { Code = 97, Description = "Message type non-existant or not implemented" },
					new { Code = 98, Description = "Message type not comaptible with protocol state" },
					new { Code = 99, Description = "Information element non-existent or not implemented" },
					new { Code = 100, Description = "Conditional information element error" },
					new { Code = 101, Description = "Message not compatible with protocol" },
					new { Code = 102, Description = "Recovery on timer expiry" },
					new { Code = 111, Description = "Protocol error, unspecified" },
					new { Code = 127, Description = "Interworking, unspecified" },
				}.ToDictionary(c => c.Code, c => c.Description)
			},
		}.ToDictionary(t => t.Location, t => t.Codes);

		//----------------------------------------------------------------------

		public Modem(ISerialPort serialPort)
			: this(serialPort, ModemSettings.Default, null)
		{ }

		/// <summary>
		/// Passes a null trace source and callback, so both fall back to the shared defaults.
		/// </summary>
		public Modem(ISerialPort serialPort, ModemSettings settings)
			: this(serialPort, settings, null)
		{ }

		public Modem(ISerialPort serialPort, ModemSettings settings, TraceSource traceSource)
			: this(serialPort, settings, traceSource, null)
		{ }

		/// <summary>
		/// Only serialPort is required: its PortName is read here, so a null port fails at once. A
		/// null for any other argument falls back to a default.
		/// </summary>
		public Modem(ISerialPort serialPort, ModemSettings settings, TraceSource traceSource, IModemStatusCallback modemStatusCallback)
		{
			this.serialPort = serialPort;
			this.settings = settings ?? ModemSettings.Default;
			this.traceSource = traceSource ?? DefaultTraceSource;
			this.modemStatusCallback = modemStatusCallback ?? NullStatusCallback;
			this.serialPortName = serialPort.PortName;
		}

		/// <summary>
		/// ResetModemPower goes through this property, so it uses the same port object as every
		/// other member.
		/// </summary>
		public ISerialPort SerialPort
		{
			get { return this.serialPort; }
		}

		/// <summary>
		/// Configures the port and then sends AT&amp;F. If AT&amp;F times out, the modem is
		/// power-reset and AT&amp;F is sent once more; a second timeout becomes ModemError.NoModem.
		/// Next, AT+CMEE=2 probes for GSM, where any failure simply means non-GSM. Finally
		/// settings.InitCommand is sent. Every exception is reported and rethrown, and the state
		/// returns to Idle either way.
		/// </summary>
		public void Init()
		{
			this.modemStatusCallback.ReportModemState(ModemState.Initializing);
			try
			{
				this.traceSource.TraceInformation("{0}: Настройки подключения к модему:\r\n  BaudRate = {1}\r\n  CommandTimeout = {2}\r\n  CallTimeout = {3}\r\n  SendReceiveTimeout = {4}",
					this.serialPort.PortName, this.settings.BaudRate, this.settings.CommandTimeout, this.settings.CallTimeout, this.settings.SendReceiveTimeout);

				this.serialPort.BaudRate = this.settings.BaudRate;
				// The reads in MakeRawCommand and WaitForRing split the input on this CR LF
				// sequence.
				this.serialPort.NewLine = "\r\n";
				this.serialPort.Handshake = Handshake.None;
				// DTR/RTS are raised before the first command so the modem sees the terminal as
				// ready.
				this.SetTerminalReady();

				PortHlp.SetReadTimeout(this.serialPort, this.settings.CommandTimeout);
				PortHlp.SetWriteTimeout(this.serialPort, this.settings.CommandTimeout);

				const int maxInitAtAttemptCount = 2;
				for (int atAttemptIndex = 0; atAttemptIndex < maxInitAtAttemptCount; atAttemptIndex++)
				{
					try
					{
						// Diagnostics text records the attempt number, e.g. "AT&F 1" for the retry
						// after the power reset.
						this.serialPort.Diagnostics.ModemDeviceInfo = $"AT&F {atAttemptIndex}";
						this.SendCommand("AT&F");
						break;
					}
					catch (TimeoutException exc)
					{
						// Only the first timeout leads to a power reset and retry; a second
						// timeout falls through to the NoModem exception.
						if (atAttemptIndex == 0)
						{
							this.ResetModemPower();
							// ResetModemPower reports Idle in its finally, so Initializing has to
							// be reported again here.
							this.modemStatusCallback.ReportModemState(ModemState.Initializing);
							continue;
						}
						throw new ModemErrorException(ModemError.NoModem, exc);
					}
				}

				try
				{
					this.serialPort.Diagnostics.ModemDeviceInfo = $"AT+CMEE=2";
					// Success marks the modem as GSM. A timeout or error reply only marks it
					// non-GSM and does not fail Init.
					this.SendCommand("AT+CMEE=2");
					this.isGsm = true;
				}
				catch (Exception)
				{
					this.isGsm = false;
				}

				this.serialPort.Diagnostics.ModemDeviceInfo = this.settings.InitCommand;
				// Unlike the CMEE probe, a failure of the configured init command propagates and
				// fails Init.
				this.SendCommand(this.settings.InitCommand);

				this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, this.serialPort.DsrHolding ? 1 : 0, this.serialPort.CtsHolding ? 1 : 0);
			}
			catch (Exception exc)
			{
				this.ReportError(exc);
				throw;
			}
			finally
			{
				this.modemStatusCallback.ReportModemState(ModemState.Idle);
			}
			// Reached only on success, since every exception is rethrown above.
			this.serialPort.Diagnostics.ModemDeviceInfo = "Инициализация завершена";
		}

		public bool IsGsm
		{
			get { return this.isGsm; }
		}

		private void ReportError(Exception exc)
		{
			// Exceptions of any other type are reported as ModemError.Unknown; the message goes to
			// the trace as well.
			var modemError = exc is ModemErrorException ? ((ModemErrorException)exc).ModemError : ModemError.Unknown;
			this.modemStatusCallback.ReportError(modemError, exc);

			this.traceSource.TraceInformation("{0}: {1}", this.serialPortName, exc.Message);
		}

		/// <summary>
		/// Validates the number, snapshots DSR/CTS, and sends ATD with CallTimeout as the read
		/// timeout. After CONNECT it samples the lines again and switches to data-phase timeouts.
		/// Failures from SendConnectCommand are reported and rethrown.
		/// </summary>
		public void Dial(string phone)
		{
			this.modemStatusCallback.ReportModemState(ModemState.Dialing);
			try
			{
				// Rejected before the port is touched; the catch still reports it, and finally
				// reports CommandMode because connected is false.
				if(!IsValidPhoneNumber(phone))
				{
					throw new RemoteModemProblemException("Некорректный номер телефона: '" + phone + "'");
				}

				this.SetTerminalReady();
				// Must run before ATD so that GuessDsrOrCtsIsSignaling_AfterConnect compares the
				// levels from before the call.
				this.SaveDsrAndCtsState_BeforeConnect();

				// The read timeout must cover the whole call setup, up to the CONNECT line or a
				// failure reply.
				PortHlp.SetReadTimeout(this.serialPort, this.settings.CallTimeout);
				PortHlp.SetWriteTimeout(this.serialPort, this.settings.CommandTimeout);
				try
				{
					this.serialPort.Diagnostics.ModemDeviceInfo = "ATD" + phone;
					this.SendConnectCommand("ATD" + phone);
				}
				catch (TimeoutException)
				{ // Именно такая реакция лучше всего подходит для eXRC, т.к. её могут выключать/включать в любой момент. Проблем, если связь закроют по таймауту, наверное, не будет.
					// On a timeout the call counts as connected, so a later Disconnect still hangs
					// up. The exception still propagates, and finally reports Connected.
					this.connected = true;
					this.GuessDsrOrCtsIsSignaling_AfterConnect();
					throw;
				}
				this.connected = true;
				// Samples DSR/CTS 50 ms after CONNECT rather than at once; Answer has no such
				// pause.
				Thread.Sleep(TimeSpan.FromMilliseconds(50));
				this.GuessDsrOrCtsIsSignaling_AfterConnect();

				// The connection is now in the data phase, so both directions use
				// SendReceiveTimeout.
				PortHlp.SetReadTimeout(this.serialPort, this.settings.SendReceiveTimeout);
				PortHlp.SetWriteTimeout(this.serialPort, this.settings.SendReceiveTimeout);
			}
			catch (Exception exc)
			{
				this.ReportError(exc);
				throw;
			}
			finally
			{
				this.modemStatusCallback.ReportModemState(this.connected ? ModemState.Connected : ModemState.CommandMode);
			}
		}

		/// <summary>
		/// Returns false for null or empty input. Otherwise every lowercased character must be in
		/// ValidPhoneChars: "T123W" passes as 't', digits and 'w', while "8(495)" fails on '('.
		/// </summary>
		private static bool IsValidPhoneNumber(string phone)
		{
			if (StringHlp3.IsNullOrEmpty(phone))
				return false;

			return phone.ToLowerInvariant().All(c => ValidPhoneChars.ContainsKey(c));
		}

		/// <summary>
		/// Throws SimNotRegistered unless the state is Registered. If the query itself fails, the
		/// state stays Registered and the method returns quietly. NotRegisteredSearching throws
		/// without trying AT+COPS=0; any other state tries automatic registration first and then
		/// throws.
		/// </summary>
		private void CheckRegistration(string userErrorMessage)
		{
			// This starting value means a failed registration query is treated as registered and
			// does not block the connect-failure handling.
			var state = RegistrationState.Registered;
			try
			{
				state = this.GetRegistrationState();
				this.traceSource.TraceInformation("{0}: RegistrationState = {1}", this.serialPort.PortName, state);

				this.modemStatusCallback.ReportRegistrationState(state);
			}
			catch (Exception exc)
			{
				// Query failures are only logged, so ReportRegistrationState is skipped for them.
				exc.WriteException();
			}

			switch (state)
			{
				case RegistrationState.Registered:
					return;
				case RegistrationState.NotRegisteredSearching:
					break;
				default:
					try
					{
						this.RegisterAutomatic();
					}
					catch(Exception exc)
					{
						exc.WriteException();
					}
					break;
			}

			throw new ModemErrorException(ModemError.SimNotRegistered, string.Format("{0}. Регистрация в сети: {1}", userErrorMessage, state));
		}

		/// <summary>
		/// Returns true when a line equal to RING, in any case, arrives before the timeout, and
		/// false on timeout. Any other line is skipped and reading continues with the remaining
		/// time, measured with Environment.TickCount.
		/// </summary>
		public bool WaitForRing(TimeSpan timeout)
		{
			this.modemStatusCallback.ReportModemState(ModemState.WaitingForRing);
			try
			{
				this.SetTerminalReady();

				var tick = Environment.TickCount;
				for (string line = null; ; )
				{
					// Example: a 10 s timeout with 4 s elapsed leaves 6 s. Once the time is used
					// up, a blank last line still allows one more read of 100 ms.
					var timeLeft = timeout - TimeSpan.FromMilliseconds(Environment.TickCount - tick);
					// A blank line opens "\r\nRING\r\n"; a remote port's read may outlast the timeout
					// (UnetClient retries), so the line after it is still read.
					if (timeLeft <= TimeSpan.Zero && line != "")
						return false;
					try
					{
						// Uppercasing before the compare lets "ring" match as well.
						if ((line = PortHlp.Traced_ReadLine(this.serialPort, timeLeft > TimeSpan.Zero ? timeLeft : TimeSpan.FromMilliseconds(100), this.traceSource)).ToUpperInvariant() == "RING")
							return true;
					}
					catch (TimeoutException)
					{
						// A read timeout ends the wait with false rather than an exception.
						return false;
					}
				}
			}
			catch (Exception exc)
			{
				this.ReportError(exc);
				throw;
			}
			finally
			{
				this.modemStatusCallback.ReportModemState(ModemState.Idle);
			}
		}

		/// <summary>
		/// Follows the same sequence as Dial but sends ATA with AnswerTimeout. It checks no number,
		/// has no settle pause, and does not treat a timeout as connected.
		/// </summary>
		public void Answer()
		{
			this.modemStatusCallback.ReportModemState(ModemState.Answering);
			try
			{
				this.SetTerminalReady();
				this.SaveDsrAndCtsState_BeforeConnect();

				PortHlp.SetReadTimeout(this.serialPort, this.settings.AnswerTimeout);
				PortHlp.SetWriteTimeout(this.serialPort, this.settings.CommandTimeout);
				this.SendConnectCommand("ATA");
				this.connected = true;
				this.GuessDsrOrCtsIsSignaling_AfterConnect();

				PortHlp.SetReadTimeout(this.serialPort, this.settings.SendReceiveTimeout);
				PortHlp.SetWriteTimeout(this.serialPort, this.settings.SendReceiveTimeout);
			}
			catch (Exception exc)
			{
				this.ReportError(exc);
				throw;
			}
			finally
			{
				this.modemStatusCallback.ReportModemState(this.connected ? ModemState.Connected : ModemState.CommandMode);
			}
		}

		/// <summary>
		/// A getter with side effects: if a signaling line has dropped, it clears connected,
		/// reports Idle and logs the end of the call. If neither line signaled, the result stays
		/// true until Disconnect.
		/// </summary>
		public bool IsConnected
		{
			get
			{
				if (!this.connected)
					return false;

				if (this.isDsrSignaling || this.isCtsSignaling)
				{
					this.connected = !this.CheckIsDisconnectedByDsrOrCtsStatus();
					if (!this.connected)
					{
						this.modemStatusCallback.ReportModemState(ModemState.Idle);
						this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, this.serialPort.DsrHolding ? 1 : 0, this.serialPort.CtsHolding ? 1 : 0);
						this.traceSource.TraceInformation("{0}: Соединение завершено.", this.serialPort.PortName);
					}
				}

				return this.connected;
			}
		}

		/// <summary>
		/// Does nothing unless connected. It drops DTR/RTS; if a signaling line clears within 500
		/// ms, the call counts as ended. Otherwise, including when no line signals, it escapes with
		/// +++ and sends ATH.
		/// </summary>
		public void Disconnect()
		{
			if (!this.connected)
				return;

			this.modemStatusCallback.ReportModemState(ModemState.Disconnecting);
			try
			{
				try
				{
					this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, this.serialPort.DsrHolding ? 1 : 0, this.serialPort.CtsHolding ? 1 : 0);

					this.ClearTerminalReady();
					
					// Returns false at once when neither line signals, so the +++/ATH path runs.
					if(!this.WaitForDsrOrCtsClear(TimeSpan.FromMilliseconds(500)))
					{
						this.SwitchToCommandMode();
						PortHlp.SetReadTimeout(this.serialPort, this.settings.CommandTimeout);
						this.SendCommand("ATH");
					}
				}
				finally
				{
					// Cleared in the inner finally, so a failed ATH still leaves the modem marked
					// as disconnected.
					this.connected = false;
					this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, this.serialPort.DsrHolding ? 1 : 0, this.serialPort.CtsHolding ? 1 : 0);
				}
			}
			catch (Exception exc)
			{
				this.ReportError(exc);
				throw;
			}
			finally
			{
				this.modemStatusCallback.ReportModemState(ModemState.Idle);
			}
		}

		/// <summary>
		/// Init, Dial, Answer, WaitForRing and ResetModemPower all raise DTR and RTS together
		/// through this method.
		/// </summary>
		private void SetTerminalReady()
		{
			this.serialPort.DtrEnable = true;
			this.serialPort.RtsEnable = true;
		}

		/// <summary>
		/// Disconnect and ResetModemPower lower both lines before waiting.
		/// </summary>
		private void ClearTerminalReady()
		{
			this.serialPort.DtrEnable = false;
			this.serialPort.RtsEnable = false;
		}

		private void SaveDsrAndCtsState_BeforeConnect()
		{
			this.dsrHoldingBeforeConnect = this.serialPort.DsrHolding;
			this.ctsHoldingBeforeConnect = this.serialPort.CtsHolding;
			this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, this.dsrHoldingBeforeConnect ? 1 : 0, this.ctsHoldingBeforeConnect ? 1 : 0);
		}

		/// <summary>
		/// Example: DSR low before and high after, with CTS high both times, gives isDsrSignaling
		/// true and isCtsSignaling false.
		/// </summary>
		private void GuessDsrOrCtsIsSignaling_AfterConnect()
		{
			var dsrHoldingAfterConnect = this.serialPort.DsrHolding;
			var ctsHoldingAfterConnect = this.serialPort.CtsHolding;

			this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, dsrHoldingAfterConnect ? 1 : 0, ctsHoldingAfterConnect ? 1 : 0);

			this.isDsrSignaling = !this.dsrHoldingBeforeConnect && dsrHoldingAfterConnect;
			this.isCtsSignaling = !this.ctsHoldingBeforeConnect && ctsHoldingAfterConnect;
		}

		private bool WaitForDsrOrCtsClear(TimeSpan timeout)
		{
			this.traceSource.TraceInformation("{0}: isDsrSignaling={1}, isCtsSignaling={2}", this.serialPort.PortName, this.isDsrSignaling, this.isCtsSignaling);
			if (!this.isDsrSignaling && !this.isCtsSignaling)
				return false;

			return WaitForCondition(this.CheckIsDisconnectedByDsrOrCtsStatus, timeout, TimeSpan.FromMilliseconds(25));
		}

		/// <summary>
		/// True when a line chosen as signaling is now low. For example, with isDsrSignaling true
		/// and DSR reading 0, it returns true.
		/// </summary>
		private bool CheckIsDisconnectedByDsrOrCtsStatus()
		{
			var dsrHoldingAfterConnect = this.serialPort.DsrHolding;
			var ctsHoldingAfterConnect = this.serialPort.CtsHolding;
			return (this.isDsrSignaling && !dsrHoldingAfterConnect) || (this.isCtsSignaling && !ctsHoldingAfterConnect);
		}

		/// <summary>
		/// The condition is checked before the first sleep, so it runs at least once even with a
		/// zero timeout. For 500 ms with a 25 ms interval, that is about 20 checks.
		/// </summary>
		private static bool WaitForCondition(Getter<bool> condition, TimeSpan timeout, TimeSpan recheckInterval)
		{
			var tick = Environment.TickCount;
			for (;;)
			{
				if (condition())
					return true;
				var timeLeft = timeout - TimeSpan.FromMilliseconds(Environment.TickCount - tick);
				if (timeLeft <= TimeSpan.Zero)
					return false;
				Thread.Sleep(recheckInterval);
			}
		}

		private void SwitchToCommandMode()
		{
			// модем переключается в командный режим если три раза с паузой получает спец-сигнал "+++"
			
			Thread.Sleep(TimeSpan.FromSeconds(1) + this.settings.EscapeGuardTime);
			PortHlp.SetReadTimeout(this.serialPort, this.settings.CommandTimeout);
			// Для сотового модема ничего не выводится в ответ на +++, так что читать просто так нельзя. Надо явно чистить входной буфер:
			PortHlp.Traced_ReadExisting(this.serialPort, this.traceSource);
			this.traceSource.TraceInformation("{0}: DSR={1}, CTS={2}", this.serialPort.PortName, this.serialPort.DsrHolding ? 1 : 0, this.serialPort.CtsHolding ? 1 : 0);

			PortHlp.SetWriteTimeout(this.serialPort, this.settings.CommandTimeout);
			// "+++" goes without a line end: CR LF within the guard time would void the escape.
			this.serialPort.BaseStream.Write(new[] { (byte)'+', (byte)'+', (byte)'+' }, 0, 3);
			this.traceSource.TraceInformation("{0} << +++", this.serialPort.PortName);
			// The same silence after +++ lets the modem accept the escape; ATH follows only after
			// this.
			Thread.Sleep(TimeSpan.FromSeconds(1) + this.settings.EscapeGuardTime);
		}

		private string SendCommand(string command)
		{
			return this.SendCommand(command, null);
		}

		/// <summary>
		/// A null state keeps the exchange silent toward the callback; a non-null state is reported
		/// before the command and returns to Idle afterwards.
		/// </summary>
		private string SendCommand(string command, ModemState? state)
		{
			return this.SendCommand(command, state, true, out _);
		}

		/// <summary>
		/// Calls MakeRawCommand with throwOnError false, so the first no-connection or error line
		/// comes back in errorResponse. When throwOnErrorResponse is true, that line becomes a
		/// ModemErrorException through TranslateToException; otherwise the caller gets it alongside
		/// the collected lines. ReportError runs only when a state was given.
		/// </summary>
		private string SendCommand(string command, ModemState? state, bool throwOnErrorResponse, out string errorResponse)
		{
			if(state != null)
				this.modemStatusCallback.ReportModemState(state.Value);
			try
			{
				var response = MakeRawCommand(this.serialPort, command,
					answer => okAnswers.Contains(answer),
					answer => noAnswers.Contains(answer),
					answer => errorAnswers.Contains(answer) || answer.StartsWith("+CME ERROR"), false, out errorResponse, true);
				if(errorResponse != null && throwOnErrorResponse)
					throw TranslateToException(command, errorResponse);
				return response;
			}
			catch (Exception exc)
			{
				this.traceSource.TraceInformation("{0}: {1}", this.serialPort.PortName, exc.Message);

				if (state != null)
					this.ReportError(exc);
				throw;
			}
			finally
			{
				if (state != null)
					this.modemStatusCallback.ReportModemState(ModemState.Idle);
			}
		}

		/// <summary>
		/// Only the "SIM not inserted" CME reply gets its own error code; anything else becomes
		/// Unknown, with the command and the reply in the message.
		/// </summary>
		private static ModemErrorException TranslateToException(string command, string errorResponse)
		{
			if (errorResponse.Contains("+CME ERROR: SIM not inserted", true))
				return new ModemErrorException(ModemError.SimNotInserted);
			return new ModemErrorException(ModemError.Unknown, $"Ошибка при обработке команды '{command}': '{errorResponse}'");
		}

		/// <summary>
		/// Succeeds on a line starting with CONNECT; the returned text holds only the lines before
		/// it, not the CONNECT line. On failure it always throws, choosing the exception type from
		/// the GSM data and the time taken.
		/// </summary>
		private string SendConnectCommand(string command)
		{
			// Модем должен отказаться устанавливать связь, если линия не готова.
			// Для этого придется вывести его из "командного режима", установить DTR(режим DTE/DCE), и проверить номер телефона.
			// Если всё хорошо, то модем выдаст строку ”CONNECT 9600 или 14400”, переключится в режим данных.
			// Если что-то плохо, то выдаст одну из строк ”NO CARRIER или NO DIALTONE или BUSY”, будет продолжать находиться в командном режиме.

			var tick = Environment.TickCount;
			var response = MakeRawCommand(this.serialPort, command,
				answer => answer.StartsWith("CONNECT"),
				answer => noAnswers.Contains(answer),
				answer => errorAnswers.Contains(answer) || answer.StartsWith("+CME ERROR"), false, out string errorResponse, true);
			if(errorResponse != null)
			{ // "NO CARRIER" Либо данные отправляются слишком быстро, либо вызываемый модем не провисел достаточно в ожидании ответа.
				// "BUSY"

				PortHlp.SetReadTimeout(this.serialPort, this.settings.CommandTimeout);
				string gsmError = this.isGsm ? this.GetExtendedGsmErrorReport() : null;

				if(gsmError != null && gsmError.Contains("+CME ERROR: SIM not inserted", true))
					throw new ModemErrorException(ModemError.SimNotInserted);

				// A null or non-"+CEER:" report yields no code and no description.
				var gsmErrorCode = FindExtendedGsmErrorCode(gsmError);
				var gsmErrorDescription = gsmErrorCode != null ? FindExtendedGsmErrorDescription(gsmErrorCode.Value) : null;
				if(gsmErrorDescription != null)
					this.traceSource.TraceInformation("{0}: GsmError = {1}", this.serialPort.PortName, gsmErrorDescription);

				string userErrorMessage = GetUserErrorMessage(command, errorResponse, gsmError, gsmErrorDescription);

				if (this.isGsm)
				{
					// CheckRegistration usually throws; only a Registered state lets flow continue
					// to the hang check and the remote-problem classification.
					this.CheckRegistration(userErrorMessage);
					this.CheckModemHungUp(gsmError, userErrorMessage);
				}

				// Measured from before ATD to this point, so it also includes the AT+CEER query
				// and the registration check.
				var connectTime = TimeSpan.FromMilliseconds(Environment.TickCount - tick);
				if(IsRemoteModemProblem(errorResponse, gsmErrorCode, connectTime))
				{
					throw new RemoteModemProblemException(userErrorMessage);
				}

				// Failures that are not classed as remote-side surface as a plain Exception
				// carrying the user message.
				throw new Exception(userErrorMessage);
			}
			return response;
		}

		/// <summary>
		/// Examples: a failure after 5 s gives true whatever the code; "+CEER: 8,17,0" after 1 s
		/// gives true; "+CEER: 4,2,0" after 1 s gives false.
		/// </summary>
		private static bool IsRemoteModemProblem(string errorResponse, CeerCode? extendedGsmErrorCode, TimeSpan connectTime)
		{
			if (connectTime > remoteModemProblemCheckTimeout)
				return true;
			if (extendedGsmErrorCode != null &&
				extendedGsmErrorCode.Value.LocationId == 8 &&
				gsmRemoteModemProblem_Location8ReasonCodes.ContainsKey(extendedGsmErrorCode.Value.ReasonCode))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Acts only on the exact reply "+CEER: 0,0,0", and then only when the draw is below 100
		/// out of 10000. It restarts the modem with AT+CFUN=1,1; failures are only logged.
		/// </summary>
		private void CheckModemHungUp(string extendedGsmErrorReport, string userErrorMessage)
		{
			if (extendedGsmErrorReport == "+CEER: 0,0,0" && random.Next(10000) < 100) // В 1% случаев при возникновении подобной ошибки перезапускаем модем - видимо, он завис.
			{
				try
				{
					this.ResetAndRestartModem();
					this.traceSource.TraceInformation("{0}. Перезагружаем модем.", userErrorMessage);
				}
				catch (Exception exc)
				{
					exc.WriteException();
				}
			}
		}

		/// <summary>
		/// Returns the collected +CEER line(s), or the reply itself when it is a "+CME ERROR". It
		/// returns null when the exchange throws. On a plain "ERROR" or a no-answer line, it
		/// returns the lines collected before that line, which may be empty.
		/// </summary>
		private string GetExtendedGsmErrorReport()
		{
			try
			{
				string errorResponse;
				var gsmErrorReport = MakeRawCommand(this.serialPort, "AT+CEER",
					answer => okAnswers.Contains(answer), answer => noAnswers.Contains(answer),
					answer => errorAnswers.Contains(answer) || answer.StartsWith("+CME ERROR"), false, out errorResponse, true);
				if (errorResponse != null && errorResponse.StartsWith("+CME ERROR"))
				{
					return errorResponse;
				}
				return gsmErrorReport;
			}
			catch (Exception exc)
			{
				this.traceSource.TraceInformation(new Exception("Ошибка при получении расширенной информации об ошибке", exc).ToDisplayMessage());
			}
			return null;
		}

		/// <summary>
		/// Priority order: first a table description; then, when there is no extended report, fixed
		/// texts for NO CARRIER, BUSY and NO DIALTONE; otherwise a generic text with both replies.
		/// Example: BUSY with report "+CEER: 1,2,3" gets the generic text, since location 1 has no
		/// table.
		/// </summary>
		private static string GetUserErrorMessage(string command, string errorResponse, string extendedGsmErrorReport, string extendedGsmErrorDescription)
		{
			if (extendedGsmErrorDescription != null)
				return string.Format("Ошибка GSM: {0}", extendedGsmErrorDescription);

			if (string.IsNullOrEmpty(extendedGsmErrorReport))
			{
				switch (errorResponse)
				{
					case "NO CARRIER":
						return "Нет связи (аппарат абонента выключен или вне зоны доступа)";
					case "BUSY":
						return "Удаленный модем занят";
					case "NO DIALTONE":
						return "Нет гудка в линии";
				}
			}
			return string.Format("Ошибка соединения: '{0}', '{1}'", errorResponse, extendedGsmErrorReport);
		}

		/// <summary>
		/// Returns the table text, or null when either the location lookup or the reason lookup
		/// yields null.
		/// </summary>
		private static string FindExtendedGsmErrorDescription(CeerCode extendedErrorCode)
		{
			var locationData = GsmErrorDescriptions.FindObject(extendedErrorCode.LocationId);
			if (locationData != null)
			{
				var errorDescription = locationData.FindObject(extendedErrorCode.ReasonCode);
				if (errorDescription != null)
					return errorDescription;
			}
			return null;
		}

		/// <summary>
		/// Example: "+CEER: 4,2,0" yields location 4, reason 2, cause 0. A reply with any other
		/// field count yields null.
		/// </summary>
		private static CeerCode? FindExtendedGsmErrorCode(string extendedErrorReport)
		{
			// "+CEER: 4,2,0"
			if (extendedErrorReport != null && extendedErrorReport.StartsWith("+CEER: "))
			{
				var codeData = extendedErrorReport.Substring("+CEER: ".Length).Split(',');
				if (codeData.Length == 3)
				{
					var locationId = codeData[0].ToTypeOrDefault<int>();
					var reasonCode = codeData[1].ToTypeOrDefault<int>();
					var releaseCause = codeData[2].ToTypeOrDefault<int>();
					return new CeerCode(locationId, reasonCode, releaseCause);
				}
			}
			return null;
		}

		/// <summary>
		/// Example: "+CREG: 0,1" splits into ["0","1"], and the second field is cast to
		/// RegistrationState; a parse failure is wrapped by SendCommandAndParseResponse.
		/// </summary>
		public RegistrationState GetRegistrationState()
		{
			return this.SendCommandAndParseResponse("AT+CREG?", "+CREG: ",
				response => (RegistrationState)int.Parse(response[1]));
		}

		/// <summary>
		/// The exchange is reported under the Initializing state, and a failure reply throws
		/// through SendCommand.
		/// </summary>
		public void RegisterAutomatic()
		{
			this.SendCommand("AT+COPS=0", ModemState.Initializing); // AT+COPS=0 - AUTOMATIC MODE REGISTRATION
		}

		public void ResetAndRestartModem()
		{
			this.SendCommand("AT+CFUN=1,1", ModemState.Restarting);
		}

		/// <summary>
		/// Drops DTR/RTS, holds a break for 2 s, raises the lines again and waits 5 s, blocking
		/// about 7 s in total. The finally reports Idle even if a port call throws.
		/// </summary>
		public void ResetModemPower()
		{
			this.modemStatusCallback.ReportModemState(ModemState.Restarting);
			try
			{
				this.traceSource.TraceInformation("{0}: PowerReset", this.serialPort.PortName);
				this.ClearTerminalReady();
				this.SerialPort.BreakState = true;
				Thread.Sleep(TimeSpan.FromMilliseconds(2000));
				this.SerialPort.BreakState = false;
				this.SetTerminalReady();
				Thread.Sleep(TimeSpan.FromSeconds(5));
			}
			finally
			{
				this.modemStatusCallback.ReportModemState(ModemState.Idle);
			}
		}

		public string GetSimId()
		{
			// The AT+CIMI reply is returned trimmed; an error reply throws through SendCommand.
			return this.SendCommand("AT+CIMI", ModemState.GettingModemInfo).Trim();
		}

		/// <summary>
		/// For GSM it asks AT+CGMI, AT+CGMM and AT+CGMR and joins the replies with spaces. The
		/// first failure stops the sequence but keeps the earlier parts. With no parts, or on a
		/// non-GSM modem, ATI is used, and an ATI failure propagates.
		/// </summary>
		public string GetModemInfo()
		{
			string result = null;
			if (this.isGsm)
			{
				var gsmInfoParts = new List<string>();
				try
				{
					gsmInfoParts.Add(this.SendCommand("AT+CGMI", ModemState.GettingModemInfo).Trim());
					gsmInfoParts.Add(this.SendCommand("AT+CGMM", ModemState.GettingModemInfo).Trim());
					gsmInfoParts.Add(this.SendCommand("AT+CGMR", ModemState.GettingModemInfo).Trim());
				}
				catch { }
				if (gsmInfoParts.Count > 0)
				{
					result = gsmInfoParts.JoinToString(" ");
				}
			}
			if (result == null)
			{
				result = this.SendCommand("ATI", ModemState.GettingModemInfo).Trim();
			}
			return result;
		}

		public int GetSignalQuality()
		{
			// Example: "+CSQ: 20,99" yields 20, the first field.
			return this.SendCommandAndParseResponse("AT+CSQ", "+CSQ: ",
				response => int.Parse(response[0]));
		}

		public ModemSimPinStatus GetSimPinStatus(out string statusString)
		{
			// With no error reply, the first field is mapped and kept as text. "SIM not inserted"
			// gives SimNotInserted, and any other error gives Unknown; the error text becomes
			// statusString.
			var result = this.SendCommandAndParseResponse(
				"AT+CPIN?", "+CPIN: ",
				(response, errorResponse) => 
					errorResponse == null ? 
					new { Status = GetSimPinStatus(response[0]), StatusString = response[0] } : // OK
					errorResponse.Contains("+CME ERROR: SIM not inserted", true) ? // "+CME ERROR: SIM not inserted"
						new { Status = ModemSimPinStatus.SimNotInserted, StatusString = errorResponse } :
						new { Status = ModemSimPinStatus.Unknown, StatusString = errorResponse });
			statusString = result.StatusString;
			return result.Status;
		}

		/// <summary>
		/// Exact matches only; any other text, including different case, gives Unknown.
		/// </summary>
		private static ModemSimPinStatus GetSimPinStatus(string pinStatusString)
		{
			switch (pinStatusString)
			{
				case "READY":
					return ModemSimPinStatus.Ready;
				case "SIM PIN":
					return ModemSimPinStatus.SimPin;
				case "SIM PUK":
					return ModemSimPinStatus.SimPuk;
				case "SIM PIN2":
					return ModemSimPinStatus.SimPin2;
				case "SIM PUK2":
					return ModemSimPinStatus.SimPuk2;
			}
			return ModemSimPinStatus.Unknown;
		}

		/// <summary>
		/// An error reply throws inside SendCommand before parsing. The trimmed response must start
		/// with the prefix: "+CSQ: 20,99" gives ["20","99"]. Parser exceptions are wrapped with
		/// both the response and the command.
		/// </summary>
		private T SendCommandAndParseResponse<T>(string command, string responsePrefix, Getter<T, string[]> parser)
		{
			var response = this.SendCommand(command, ModemState.GettingModemInfo).Trim();
			if (!response.StartsWith(responsePrefix))
				throw new Exception(string.Format("Ожидалось '{0}...', а пришло '{1}'", responsePrefix, response));

			try
			{
				var respData = response.Substring(responsePrefix.Length).Trim().Split(',');
				return parser(respData);
			}
			catch (Exception exc)
			{
				throw new Exception(string.Format("Ошибка разбора ответа '{0}' на команду '{1}'", response, command), exc);
			}
		}

		/// <summary>
		/// The command's error reply reaches the parser instead of throwing. In that case the
		/// prefix check is skipped and the parser gets a null array.
		/// </summary>
		private T SendCommandAndParseResponse<T>(string command, string responsePrefix, Getter<T, string[], string> parser)
		{
			var response = this.SendCommand(command, ModemState.GettingModemInfo, false, out var errorResponse).Trim();
			if (errorResponse == null && !response.StartsWith(responsePrefix))
				throw new Exception(string.Format("Ожидалось '{0}...', а пришло '{1}'", responsePrefix, response));

			try
			{
				if (errorResponse != null)
					return parser(null, errorResponse);
				var respData = response.Substring(responsePrefix.Length).Trim().Split(',');
				return parser(respData, errorResponse);
			}
			catch (Exception exc)
			{
				throw new Exception(string.Format("Ошибка разбора ответа '{0}' на команду '{1}'", response, command), exc);
			}
		}

		/// <summary>
		/// Only disconnects, and swallows any exception; the port is not closed here.
		/// </summary>
		public void Dispose()
		{
			try
			{
				this.Disconnect();
			}
			catch (Exception)
			{ }
		}

		private string MakeRawCommand(ISerialPort port, string command,
			Getter<bool, string> isOkAnswerCheck, Getter<bool, string> isNoAnswerCheck, Getter<bool, string> isErrorAnswerCheck, bool skipExtendedErrorRequest)
		{
			return MakeRawCommand(port, command,
				isOkAnswerCheck, isNoAnswerCheck, isErrorAnswerCheck, true, out _, skipExtendedErrorRequest);
		}

		/// <summary>
		/// Flushes input, writes the command and requires a blank line or echo first. It then
		/// collects lines until one passes a predicate. With throwOnError false, the first failure
		/// line goes to errorResponse and the loop ends. Otherwise it throws, first asking AT+CEER
		/// when skipExtendedErrorRequest is false. The result joins the collected lines, excluding
		/// the terminal one.
		/// </summary>
		private string MakeRawCommand(ISerialPort port, string command,
			Getter<bool, string> isOkAnswerCheck, Getter<bool, string> isNoAnswerCheck, Getter<bool, string> isErrorAnswerCheck,
			bool throwOnError, out string errorResponse, bool skipExtendedErrorRequest)
		{
			errorResponse = null;

			// Drops any stale input so leftover lines are not taken for this command's reply.
			PortHlp.Traced_ReadExisting(port, this.traceSource);

			this.serialPort.Diagnostics.ModemDeviceInfo = $"{DateTime.Now.ToString("T")}: {command}";
			PortHlp.Traced_WriteLine(port, command, this.traceSource);
			var answer = PortHlp.Traced_ReadLine(port, this.traceSource).Trim();
			{
				var expectedAnswer = command.Trim();
				// Example: sending "AT+CSQ" accepts "" or the echo "AT+CSQ"; a first line of "OK"
				// throws.
				if(!(answer == "" || answer == expectedAnswer))
					throw new Exception($"Ожидалось '' или '{expectedAnswer}', а было получено '{answer}'");
			}

			var responseLines = new List<string>();
			// attempt only numbers the reads for diagnostics. There is no limit: the loop ends on
			// a terminal line or when a read throws, typically a timeout.
			for(var attempt = 0; ; ++attempt)
			{
				if (attempt > 0)
					this.serialPort.Diagnostics.ModemDeviceInfo = $"{DateTime.Now.ToString("T")}: {command} #{attempt}";
				answer = PortHlp.Traced_ReadLine(port, this.traceSource).Trim();
				if (isOkAnswerCheck(answer))
					break;
				if (isNoAnswerCheck(answer) || isErrorAnswerCheck(answer))
				{
					if (!throwOnError)
					{
						errorResponse = answer;
						break;
					}
					if (!skipExtendedErrorRequest)
					{
						string extendedError;
						try
						{
							// The nested call passes skipExtendedErrorRequest true and
							// throwOnError false, so it cannot recurse again.
							var extendedErrorAnswer = MakeRawCommand(port, "AT+CEER", 
								answer => okAnswers.Contains(answer), 
								answer => noAnswers.Contains(answer),
								answer => errorAnswers.Contains(answer) || answer.StartsWith("+CME ERROR"),
								false, out var extendedErrorResponse, true);
							// Prefers a "+CME ERROR" reply; otherwise it uses the collected +CEER
							// lines.
							extendedError = (extendedErrorResponse ?? "").StartsWith("+CME ERROR") ? extendedErrorResponse : extendedErrorAnswer;
						}
						catch (Exception exc)
						{
							throw new Exception($"Ошибка при обработке команды '{command}': '{answer}'", new Exception("Ошибка при получении расширенной информации об ошибке", exc));
						}
						throw new Exception($"Ошибка при обработке команды '{command}': '{answer}', '{extendedError}'");
					}
					throw new Exception($"Ошибка при обработке команды '{command}': '{answer}'");
				}
				responseLines.Add(answer);
			}

			return string.Join("\r\n", responseLines.ToArray()).Trim();
		}
	}
}
