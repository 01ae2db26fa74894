// Stand-in for a GSM modem behind the serial-port service: one modem on one port name.
// Command mode answers the AT commands that 001's Modem sends (&F, E, V, H, A, I, &D/&S, +CMEE,
// +CREG?, +CSQ, +CIMI, +CGMI/+CGMM/+CGMR, +CPIN?, +COPS, +CFUN, +CEER, +CBST), with verbose result
// codes. ATD<number> opens a TCP connection to the phone book's address and passes data
// raw both ways; "+++" between 1 s guard times returns to command mode; the peer closing gives
// NO CARRIER. An incoming call (Ring) sends RING every 3 s until ATA. Closing the port drops DTR:
// the call ends; a break (control 0x10) restarts the modem.
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Dormevan.Stubs.Modem
{
	internal class ModemLine
	{
		private static readonly Stopwatch clock = Stopwatch.StartNew();
		private readonly object sync = new object();
		private readonly string name;
		private readonly string imsi;
		private readonly StringBuilder cmd = new StringBuilder();
		private Session session;
		private bool echo, dataMode, dialing;
		private int cmee, gen;
		private string ceer = "+CEER: 0,0,0";
		private TcpClient call, ringing;
		private long lastDte;
		private byte[] pendingEscape;

		public ModemLine(string name)
		{
			this.name = name;
			imsi = "25099" + (name.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u) % 10000000000L).ToString("D10");
			Reset();
		}

		private void Reset()
		{
			echo = true;
			cmee = 0;
		}

		public override string ToString()
		{
			lock (sync)
				return $"{name}: {(session != null ? "open" : "closed")}, {(call == null ? "no call" : dataMode ? "data mode" : "online command mode")}{(ringing != null ? ", ringing" : "")}{(dialing ? ", dialing" : "")}";
		}

		private void Log(string s) => Program.Log($"{name}: {s}");

		private void Send(string text)
		{
			if (text.Length > 0)
				session?.Send(2, Encoding.ASCII.GetBytes(text));
		}

		private string Result(string r)
		{
			Log(">> " + r);
			return "\r\n" + r + "\r\n";
		}

		private string Error() => cmee == 2 ? Result("+CME ERROR: operation not supported") : cmee == 1 ? Result("+CME ERROR: 4") : Result("ERROR");

		public static string Number(string dial) => new string(dial.Where(c => char.IsDigit(c) || c == '+' || c == '*' || c == '#').ToArray());

		public void Attach(Session s)
		{
			lock (sync)
			{
				if (session != null && session != s)
				{
					Log("port opened again: the previous client is dropped");
					var old = session;
					Detach(old);
					old.Close();
				}
				session = s;
				cmd.Clear();
				Log("port opened");
			}
		}

		/// <summary>The port is closed: DTR drops, the call (or the dial) ends.</summary>
		public void Detach(Session s)
		{
			lock (sync)
			{
				if (session != s)
					return;
				session = null;
				Log("port closed");
				Drop();
			}
		}

		private void Restart()
		{
			Drop();
			StopRinging();
			Reset();
		}

		private void StopRinging()
		{
			ringing?.Close();
			ringing = null;
		}

		private void Drop()
		{
			gen++;
			dialing = false;
			if (call != null)
				EndCall();
		}

		public void Control(int fn)
		{
			lock (sync)
			{
				if (fn != 0x10)
				{
					Log($"control 0x{fn:X} ignored");
					return;
				}
				Log("break: modem restarts");
				Restart();
			}
		}

		public void FromDte(byte[] data)
		{
			lock (sync)
			{
				if (dataMode)
				{
					DataFromDte(data);
					return;
				}
				if (dialing)
					return;
				var output = new StringBuilder();
				foreach (char c in data.Select(b => (char)b))
				{
					if (echo)
						output.Append(c);
					if (c == '\r')
					{
						var line = cmd.ToString().Trim();
						cmd.Clear();
						if (line.Length > 0)
						{
							Log("<< " + line);
							output.Append(Execute(line));
						}
						if (dataMode || dialing)
							break;
					}
					else if (c == '\b')
					{
						if (cmd.Length > 0)
							cmd.Length--;
					}
					else if (c != '\n')
						cmd.Append(c);
				}
				Send(output.ToString());
			}
		}

		private void DataFromDte(byte[] data)
		{
			long now = clock.ElapsedMilliseconds, guard = 1000;
			if (pendingEscape != null)
				Forward(pendingEscape);
			pendingEscape = null;
			bool quietBefore = now - lastDte >= guard;
			lastDte = now;
			// Escape: "+++" alone after a guard time of silence (a line end after it is accepted).
			if (quietBefore && Encoding.ASCII.GetString(data).TrimEnd('\r', '\n') == "+++")
			{
				var token = pendingEscape = data;
				Task.Delay((int)guard).ContinueWith(_ =>
				{
					lock (sync)
					{
						if (pendingEscape != token || !dataMode)
							return;
						pendingEscape = null;
						dataMode = false;
						Log("escape: online command mode");
						Send(Result("OK"));
					}
				});
				return;
			}
			Forward(data);
		}

		private void Forward(byte[] data)
		{
			try
			{
				call.GetStream().Write(data, 0, data.Length);
			}
			catch (Exception)
			{ // the pump sees the closed connection and ends the call
			}
		}

		/// <summary>Runs one command line; returns the echo-less reply ("" while a dial goes on).</summary>
		private string Execute(string line)
		{
			// Like a modem, drop what comes before "AT" (an escape "+++" sent after the call has ended).
			int at = line.ToUpperInvariant().IndexOf("AT");
			if (at < 0)
				return "";
			var u = (line = line.Substring(at)).ToUpperInvariant();
			var o = new StringBuilder();
			int i = 2;
			while (i < u.Length)
			{
				char c = u[i++];
				if (c == ' ')
					continue;
				if (c == '+')
				{
					int j = u.IndexOf(';', i);
					if (j < 0)
						j = u.Length;
					var r = Extended(u.Substring(i - 1, j - i + 1));
					if (r == null)
						return o + Error();
					o.Append(r);
					i = j + 1;
					continue;
				}
				if (c == 'D')
					return o + Dial(line.Substring(i));
				if (c == '&' && i < u.Length)
					c = char.ToLowerInvariant(u[i++]); // &F is 'f', &D is 'd' ...
				int n = 0;
				while (i < u.Length && char.IsDigit(u[i]))
					n = n * 10 + (u[i++] - '0');
				switch (c)
				{
					case 'E': echo = n != 0; break;
					case 'H':
						StopRinging();
						if (call != null)
							EndCall();
						break;
					case 'A': return o + Answer();
					case 'f': Reset(); break;
					case 'I': o.Append(Result("Dormevan GSM modem stand-in")); break;
					// V, &D and &S are accepted and ignored here: result codes stay verbose
					// whatever V sets, and dropping DTR always ends the call, where a real modem
					// lets these commands change that behaviour.
					case 'V': case 'd': case 's': break;
					default: return o + Error();
				}
			}
			return o + Result("OK");
		}

		/// <summary>One extended command, e.g. "+CREG?" or "+CBST=71"; null means ERROR.</summary>
		private string Extended(string ext)
		{
			int k = ext.IndexOfAny(new[] { '=', '?' });
			string nm = k < 0 ? ext : ext.Substring(0, k);
			bool query = k >= 0 && ext[k] == '?';
			string arg = k >= 0 && !query ? ext.Substring(k + 1) : null;
			int[] args = null;
			if (arg != null)
			{
				var parts = arg.Split(',');
				args = new int[parts.Length];
				for (int j = 0; j < parts.Length; j++)
					if (parts[j] != "" && !parts[j].StartsWith("\"") && !int.TryParse(parts[j], out args[j]))
						return null;
			}
			switch (nm)
			{
				case "+CMEE":
					cmee = args?[0] ?? 0;
					return "";
				// Only the query form is answered here; the set form, which turns on registration
				// reports in a real modem, gives ERROR.
				case "+CREG": return query ? Result("+CREG: 0,1") : null;
				// Signal quality is a fixed value here, where a real modem reports the measured
				// level.
				case "+CSQ": return Result("+CSQ: 20,99");
				case "+CIMI": return Result(imsi);
				case "+CGMI": return Result("Dormevan");
				case "+CGMM": return Result("GSM modem stand-in");
				case "+CGMR": return Result("1.0");
				case "+CPIN": return query ? Result("+CPIN: READY") : null;
				// Every form of these gives a bare OK here, where a real modem answers +COPS? and
				// +CBST? with its current settings.
				case "+COPS": case "+CBST": return "";
				case "+CEER": return Result(ceer);
				case "+CFUN":
					if (args != null && args.Length > 1 && args[1] == 1)
					{
						Log("restart");
						Restart();
					}
					return "";
			}
			return null;
		}

		private string Dial(string dialString)
		{
			var number = Number(dialString);
			if (number == "" || call != null || ringing != null)
				return Error();
			if (!Program.PhoneBook.TryGetValue(number, out var target) || target == "busy")
			{
				ceer = target == null ? "+CEER: 8,1,0" : "+CEER: 8,17,0"; // unassigned number / user busy
				return Result("BUSY");
			}
			Log($"dialling {number} -> {target}");
			dialing = true;
			int myGen = gen;
			Program.Background(() =>
			{
				TcpClient c = null;
				try
				{
					c = Program.Connect(target);
				}
				catch (Exception e)
				{
					Log($"{target}: {e.GetBaseException().Message}");
				}
				lock (sync)
				{
					if (gen != myGen)
					{
						c?.Close();
						return;
					}
					dialing = false;
					if (c == null)
					{
						ceer = "+CEER: 8,18,0"; // no user responding
						Send(Result("NO CARRIER"));
					}
					else
						Send(StartCall(c));
				}
			});
			return "";
		}

		private string Answer()
		{
			if (ringing == null || call != null)
				return Result("NO CARRIER");
			var c = ringing;
			ringing = null;
			return StartCall(c);
		}

		private string StartCall(TcpClient c)
		{
			call = c;
			Program.Background(() => Pump(c));
			return Online();
		}

		private string Online()
		{
			dataMode = true;
			lastDte = clock.ElapsedMilliseconds;
			return Result("CONNECT 9600");
		}

		/// <summary>Carries the remote side's bytes to the serial session while the call lasts.</summary>
		private void Pump(TcpClient c)
		{
			var buf = new byte[4096];
			try
			{
				var s = c.GetStream();
				int n;
				while ((n = s.Read(buf, 0, buf.Length)) > 0)
					lock (sync)
					{
						if (call != c)
							return;
						if (dataMode)
							session?.Send(2, buf.AsSpan(0, n).ToArray());
					}
			}
			catch (Exception)
			{
			}
			lock (sync)
			{
				if (call != c)
					return;
				Log("remote side hung up");
				EndCall();
				Send(Result("NO CARRIER"));
			}
		}

		private void EndCall()
		{
			call.Close();
			call = null;
			dataMode = false;
			pendingEscape = null;
			ceer = "+CEER: 8,16,0"; // normal call clearing
			Log("call ended");
		}

		/// <summary>Console "hangup": the network side ends the call.</summary>
		public void NetworkHangUp()
		{
			lock (sync)
			{
				if (call == null)
					return;
				EndCall();
				Send(Result("NO CARRIER"));
			}
		}

		/// <summary>An incoming call: RING every 3 s until ATA, the caller leaving, or 20 rings.</summary>
		public void Ring(TcpClient caller)
		{
			lock (sync)
			{
				if (call != null || ringing != null || dialing)
				{
					Log("incoming call refused: busy");
					caller.Close();
					return;
				}
				ringing = caller;
				Log($"incoming call from {caller.Client.RemoteEndPoint}");
			}
			Program.Background(() =>
			{
				for (int k = 0; k < 20; k++)
				{
					lock (sync)
					{
						if (ringing != caller)
							return;
						if (caller.Client.Poll(0, SelectMode.SelectRead) && caller.Available == 0)
							break;
						if (session != null)
							Send(Result("RING"));
					}
					Thread.Sleep(3000);
				}
				lock (sync)
				{
					if (ringing != caller)
						return;
					ringing = null;
					caller.Close();
					Log("incoming call ended unanswered");
				}
			});
		}
	}
}
