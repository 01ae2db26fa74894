using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dormevan.IO.Lapb.Internal
{
	/// <summary>
	/// LAPB link procedure (ISO 7776), modulo 8, single link. Every call comes from one thread:
	/// requests, received frames (without FCS) and timer ticks. Frames leave through
	/// ITransportLevel.dataTransmit, also without FCS. States: 0 disconnected, 1 SABM sent,
	/// 2 DISC sent, 3 information transfer, 4 FRMR sent.
	/// Address field: a link address other than 0 goes first as octets of 7 bits (high part first,
	/// bit 0 clear), then the A/B octet (bit 0 set) closes the field, so address 0 gives the plain
	/// ISO 7776 frame. This encoding is chosen here: the device's own one is not known.
	/// </summary>
	class LAPB
	{
		/// <summary>
		/// T1 and T2 are timer ids for ITimerControl, not durations. Durations are parms.t1 and
		/// parms.t2 in milliseconds.
		/// </summary>
		const int T1 = 1;
		const int T2 = 2;
		const int MaxAddressOctets = 5;
		const int Modulus = LapbDefaults.LAPB_SMODULUS;

		readonly int address;
		readonly ITransportLevel upper;
		readonly ITimerControl timers;
		readonly object handle;
		readonly CLogger log;
		readonly string token;
		lapb_parms_struct parms;
		int vs, vr, va;
		ConditionFlags condition;
		lapb_frame frmrFrame;
		FrmrType frmrType;
		readonly List<byte[]> writeQueue = new List<byte[]>();
		readonly List<byte[]> ackQueue = new List<byte[]>();

		public LAPB(int address, int t1, int t2, ITransportLevel upper, ITimerControl timers, object handle, TraceSource traceSource, string traceToken)
		{
			this.address = address;
			this.upper = upper;
			this.timers = timers;
			this.handle = handle;
			log = new CLogger(traceSource);
			token = traceToken;
			parms.t1 = t1;
			parms.t2 = t2;
			parms.n2 = LapbDefaults.LAPB_DEFAULT_N2;
			parms.window = LapbDefaults.LAPB_DEFAULT_WINDOW;
			parms.mode = LapbDefaults.LAPB_DEFAULT_MODE;
			parms.state = Link_State.LAPB_STATE_0;
		}

		public ResultCode getparms(out lapb_parms_struct parms)
		{
			parms = this.parms;
			return ResultCode.LAPB_OK;
		}

		/// <summary>
		/// Modulo 128 (LAPB_EXTENDED) is not supported; the mode changes only while disconnected.
		/// </summary>
		public ResultCode setparms(lapb_parms_struct parms)
		{
			// The window must stay below Modulus so that outstanding N(S) values are distinct.
			// With modulus 8, at most 7 frames are unacknowledged.
			if (parms.t1 < 1 || parms.t2 < 1 || parms.n2 < 1 || parms.window < 1 || parms.window >= Modulus
				|| (parms.mode & LapbCodes.LAPB_EXTENDED) != 0)
				return ResultCode.LAPB_INVALUE;
			// Outside state 0 a new mode is ignored, but the other values still apply and LAPB_OK
			// is returned.
			if (this.parms.state == Link_State.LAPB_STATE_0)
				this.parms.mode = parms.mode;
			this.parms.t1 = parms.t1;
			this.parms.t2 = parms.t2;
			this.parms.n2 = parms.n2;
			this.parms.window = parms.window;
			return ResultCode.LAPB_OK;
		}

		public ResultCode connect_request()
		{
			// A repeated connect in state 1 sends nothing. From state 2 it falls through and sends
			// SABM.
			if (parms.state == Link_State.LAPB_STATE_1)
				return ResultCode.LAPB_OK;
			if (parms.state == Link_State.LAPB_STATE_3 || parms.state == Link_State.LAPB_STATE_4)
				return ResultCode.LAPB_CONNECTED;
			EstablishDataLink();
			SetState(Link_State.LAPB_STATE_1);
			return ResultCode.LAPB_OK;
		}

		/// <summary>
		/// Frames not yet sent or acknowledged are dropped; DISC is repeated on T1 up to N2 times.
		/// </summary>
		public ResultCode disconnect_request()
		{
			switch (parms.state)
			{
				case Link_State.LAPB_STATE_0:
					return ResultCode.LAPB_NOTCONNECTED;
				case Link_State.LAPB_STATE_1:
					// SABM is still outstanding, so DISC is sent once with no wait for an answer,
					// and the link drops straight to state 0.
					SendControl(FrameType.LAPB_DISC, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_COMMAND);
					StopTimers();
					SetState(Link_State.LAPB_STATE_0);
					return ResultCode.LAPB_NOTCONNECTED;
				case Link_State.LAPB_STATE_2:
					return ResultCode.LAPB_OK;
			}
			// Reached only from states 3 and 4.
			ClearQueues();
			parms.n2count = 0;
			SendControl(FrameType.LAPB_DISC, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_COMMAND);
			StartT1();
			timers.StopTimer(T2);
			SetState(Link_State.LAPB_STATE_2);
			return ResultCode.LAPB_OK;
		}

		/// <summary>
		/// Each request becomes one I frame; it is copied, so the caller may reuse the buffer.
		/// </summary>
		public ResultCode data_request(byte[] buffer, int offset, int count)
		{
			if (parms.state != Link_State.LAPB_STATE_3 && parms.state != Link_State.LAPB_STATE_4)
				return ResultCode.LAPB_NOTCONNECTED;
			var data = new byte[count];
			Buffer.BlockCopy(buffer, offset, data, 0, count);
			writeQueue.Add(data);
			Kick();
			return ResultCode.LAPB_OK;
		}

		public ResultCode send_xid(byte[] buffer, int offset, int count)
		{
			// XID goes out in any state and does not change link state.
			Transmit((byte)FrameType.LAPB_XID, buffer, offset, count, CommandResponseBit.LAPB_COMMAND);
			return ResultCode.LAPB_OK;
		}

		public static CSocketBuffer GetSkb(byte[] buffer, int offset, int count)
		{
			return new CSocketBuffer(count, 0, buffer, offset, count);
		}

		/// <summary>
		/// Splits the address and control fields off; the buffer is left holding the information
		/// field and skb.addr the link address. A control field of unknown meaning gives
		/// LAPB_ILLEGAL; a frame without address and control fields, or with an address octet that
		/// is neither command nor response for this mode, gives -1.
		/// </summary>
		public static int decode(int mode, CSocketBuffer skb, out lapb_frame frame)
		{
			frame = new lapb_frame();
			var buf = skb.head;
			int p = skb.getData();
			int end = p + skb.getLen();
			int addr = 0, octets = 0;
			// Address octets have bit 0 clear and carry 7 bits each, high part first. The first
			// octet with bit 0 set is the A/B octet.
			for (; p < end && (buf[p] & 1) == 0; p++)
			{
				// More than MaxAddressOctets address octets rejects the frame.
				if (++octets > MaxAddressOctets)
					return -1;
				addr = (addr << 7) | (buf[p] >> 1);
			}
			// At least the A/B octet and the control octet must remain.
			if (end - p < 2)
				return -1;
			// The peer's command carries the octet this end uses for its own responses, hence the
			// crossed assignment.
			if (buf[p] == AddressOctet(mode, CommandResponseBit.LAPB_RESPONSE))
				frame.cr = CommandResponseBit.LAPB_COMMAND;
			else if (buf[p] == AddressOctet(mode, CommandResponseBit.LAPB_COMMAND))
				frame.cr = CommandResponseBit.LAPB_RESPONSE;
			else
				return -1;
			skb.addr = addr;
			skb.addr_bits = octets * 7;
			byte c = buf[p + 1];
			frame.control[0] = c;
			frame.pf = (c & Control_field_templates.LAPB_SPF) != 0 ? PollBit.LAPB_POLLON : PollBit.LAPB_POLLOFF;
			if ((c & 1) == 0)
			{
				frame.type = FrameType.LAPB_I;
				frame.ns = (c >> 1) & 7;
				frame.nr = (c >> 5) & 7;
			}
			else if ((c & 3) == (int)FrameType.LAPB_S)
			{
				// The S frame type is in the low four bits with P/F masked out. N(R) is in the top
				// three bits.
				frame.type = (FrameType)(c & 0x0f);
				frame.nr = (c >> 5) & 7;
				if (frame.type != FrameType.LAPB_RR && frame.type != FrameType.LAPB_RNR && frame.type != FrameType.LAPB_REJ)
					frame.type = FrameType.LAPB_ILLEGAL;
			}
			else
			{
				// For U frames the whole control octet, with P/F cleared, is the type.
				frame.type = (FrameType)(c & ~Control_field_templates.LAPB_SPF);
				switch (frame.type)
				{
					case FrameType.LAPB_SABM: case FrameType.LAPB_SABME: case FrameType.LAPB_DISC: case FrameType.LAPB_DM:
					case FrameType.LAPB_UA: case FrameType.LAPB_XID: case FrameType.LAPB_FRMR: case FrameType.LAPB_UI:
						break;
					default:
						frame.type = FrameType.LAPB_ILLEGAL;
						break;
				}
			}
			// Pulls past the address and control octets, so getData and getLen now describe only
			// the information field.
			skb.pull(p + 2 - skb.getData());
			return 0;
		}

		/// <summary>
		/// A DCE sends commands with address A and responses with B, a DTE the other way round;
		/// multilink uses C and D alike.
		/// </summary>
		static byte AddressOctet(int mode, CommandResponseBit cr)
		{
			bool first = (cr == CommandResponseBit.LAPB_COMMAND) == ((mode & LapbCodes.LAPB_DCE) != 0);
			if ((mode & LapbCodes.LAPB_MLP) != 0)
				return first ? Control_field_templates.LAPB_ADDR_C : Control_field_templates.LAPB_ADDR_D;
			return first ? Control_field_templates.LAPB_ADDR_A : Control_field_templates.LAPB_ADDR_B;
		}

		/// <summary>
		/// Takes one frame without FCS. Frames for another address or that do not decode are
		/// dropped.
		/// </summary>
		public ResultCode data_received(byte[] buffer, int offset, int count)
		{
			var skb = GetSkb(buffer, offset, count);
			if (decode(parms.mode, skb, out lapb_frame frame) < 0)
			{
				log.log("LAPB(%s): S%d RX bad frame\n", token, (int)parms.state);
				return ResultCode.LAPB_INVALUE;
			}
			if (skb.addr != address)
			{
				log.log("LAPB(%s): RX frame for address %d\n", token, skb.addr);
				return ResultCode.LAPB_BADTOKEN;
			}
			log.log("LAPB(%s): S%d RX %02x %d bytes\n", token, (int)parms.state, frame.control[0], skb.getLen());
			// XID is handled before the state dispatch, so it is delivered to the upper level in
			// every state.
			if (frame.type == FrameType.LAPB_XID)
			{
				upper.onXid(handle, skb.head, skb.getData(), skb.getLen());
				return ResultCode.LAPB_OK;
			}
			switch (parms.state)
			{
				case Link_State.LAPB_STATE_0: State0(frame); break;
				case Link_State.LAPB_STATE_1: State1(frame); break;
				case Link_State.LAPB_STATE_2: State2(frame); break;
				case Link_State.LAPB_STATE_3: State3(frame, skb); break;
				case Link_State.LAPB_STATE_4: State4(frame); break;
			}
			// Sends queued data the received frame may have allowed: an opened window, a cleared
			// busy condition or requeued frames.
			Kick();
			return ResultCode.LAPB_OK;
		}

		void State0(lapb_frame frame)
		{
			switch (frame.type)
			{
				case FrameType.LAPB_SABM:
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					ResetLink();
					SetState(Link_State.LAPB_STATE_3);
					upper.connectIndication(handle);
					break;
				case FrameType.LAPB_SABME:
				case FrameType.LAPB_DISC:
					SendControl(FrameType.LAPB_DM, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					break;
				default:
					// In state 0 any other command with P set is answered by DM with F set.
					// Everything else is ignored.
					if (frame.cr == CommandResponseBit.LAPB_COMMAND && frame.pf == PollBit.LAPB_POLLON)
						SendControl(FrameType.LAPB_DM, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_RESPONSE);
					break;
			}
		}

		void State1(lapb_frame frame)
		{
			switch (frame.type)
			{
				case FrameType.LAPB_SABM:
					// Both ends asked at once: each answers UA and waits for the other's UA.
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					break;
				case FrameType.LAPB_SABME:
				case FrameType.LAPB_DISC:
					SendControl(FrameType.LAPB_DM, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					break;
				case FrameType.LAPB_UA:
					// UA with F clear does not answer the SABM with P set, so it is ignored.
					if (frame.pf == PollBit.LAPB_POLLON)
					{
						ResetLink();
						SetState(Link_State.LAPB_STATE_3);
						upper.connectConfirmation(handle);
					}
					break;
				case FrameType.LAPB_DM:
					if (frame.pf == PollBit.LAPB_POLLON)
						LinkDown(ResultCode.LAPB_REFUSED, false);
					break;
			}
		}

		void State2(lapb_frame frame)
		{
			switch (frame.type)
			{
				case FrameType.LAPB_SABM:
				case FrameType.LAPB_SABME:
					SendControl(FrameType.LAPB_DM, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					break;
				case FrameType.LAPB_DISC:
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					break;
				case FrameType.LAPB_UA:
				case FrameType.LAPB_DM:
					if (frame.pf == PollBit.LAPB_POLLON)
						LinkDown(frame.type == FrameType.LAPB_UA ? ResultCode.LAPB_OK : ResultCode.LAPB_NOTCONNECTED, true);
					break;
				case FrameType.LAPB_I:
				case FrameType.LAPB_RR:
				case FrameType.LAPB_RNR:
				case FrameType.LAPB_REJ:
					if (frame.pf == PollBit.LAPB_POLLON)
						SendControl(FrameType.LAPB_DM, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_RESPONSE);
					break;
			}
		}

		void State3(lapb_frame frame, CSocketBuffer skb)
		{
			switch (frame.type)
			{
				case FrameType.LAPB_SABM:
					// The peer resets the link; frames not yet acknowledged are sent again.
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					ResetLink();
					// ResetLink zeroes V(A) first, so the requeued frames are renumbered from 0.
					RequeueFrames();
					break;
				case FrameType.LAPB_SABME:
					SendControl(FrameType.LAPB_DM, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					LinkDown(ResultCode.LAPB_REFUSED, false);
					break;
				case FrameType.LAPB_DISC:
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					LinkDown(ResultCode.LAPB_OK, false);
					break;
				case FrameType.LAPB_DM:
					LinkDown(ResultCode.LAPB_NOTCONNECTED, false);
					break;
				case FrameType.LAPB_RNR:
				case FrameType.LAPB_RR:
				case FrameType.LAPB_REJ:
					if (frame.type == FrameType.LAPB_RNR)
						condition |= ConditionFlags.LAPB_PEER_RX_BUSY_CONDITION;
					else
						condition &= ~ConditionFlags.LAPB_PEER_RX_BUSY_CONDITION;
					if (frame.cr == CommandResponseBit.LAPB_COMMAND && frame.pf == PollBit.LAPB_POLLON)
						EnquiryResponse();
					if (!ValidateNr(frame.nr))
						NrError(frame);
					else if (frame.type != FrameType.LAPB_REJ)
						CheckIFramesAcked(frame.nr);
					else
					{
						// REJ acknowledges up to N(R). Everything from N(R) on is sent again with
						// fresh T1 and retry counts.
						FramesAcked(frame.nr);
						timers.StopTimer(T1);
						parms.n2count = 0;
						RequeueFrames();
					}
					break;
				case FrameType.LAPB_I:
					if (!ValidateNr(frame.nr))
					{
						NrError(frame);
						break;
					}
					// While the peer is busy, acknowledgements are taken without starting or
					// stopping T1.
					if ((condition & ConditionFlags.LAPB_PEER_RX_BUSY_CONDITION) != 0)
						FramesAcked(frame.nr);
					else
						CheckIFramesAcked(frame.nr);
					// Only the in-sequence frame is delivered. Any other N(S) is dropped here.
					if (frame.ns == vr)
					{
						vr = (vr + 1) % Modulus;
						condition &= ~ConditionFlags.LAPB_REJECT_CONDITION;
						upper.dataIndication(handle, skb.head, skb.getData(), skb.getLen());
						if (frame.pf == PollBit.LAPB_POLLON)
							EnquiryResponse();
						else if ((condition & ConditionFlags.LAPB_ACK_PENDING_CONDITION) == 0)
						{
							// The acknowledgement waits up to T2 for an I frame to ride on.
							condition |= ConditionFlags.LAPB_ACK_PENDING_CONDITION;
							StartT2();
						}
					}
					else if ((condition & ConditionFlags.LAPB_REJECT_CONDITION) != 0)
					{
						if (frame.pf == PollBit.LAPB_POLLON)
							EnquiryResponse();
					}
					else
					{
						// Out of sequence: one REJ asks for everything from V(R) on.
						condition |= ConditionFlags.LAPB_REJECT_CONDITION;
						SendControl(FrameType.LAPB_REJ, frame.pf, CommandResponseBit.LAPB_RESPONSE);
						condition &= ~ConditionFlags.LAPB_ACK_PENDING_CONDITION;
					}
					break;
				case FrameType.LAPB_FRMR:
					// The peer rejected a frame of ours: the link is set up again.
					RequeueFrames();
					EstablishDataLink();
					SetState(Link_State.LAPB_STATE_1);
					break;
				case FrameType.LAPB_ILLEGAL:
					// The rejected frame is saved so TransmitFrmr can repeat it on every T1
					// expiry.
					frmrFrame = frame;
					frmrType = FrmrType.LAPB_FRMR_W;
					EnterFrameReject();
					break;
			}
		}

		void State4(lapb_frame frame)
		{
			switch (frame.type)
			{
				case FrameType.LAPB_SABM:
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					ResetLink();
					SetState(Link_State.LAPB_STATE_3);
					upper.connectIndication(handle);
					break;
				case FrameType.LAPB_SABME:
					SendControl(FrameType.LAPB_DM, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					LinkDown(ResultCode.LAPB_REFUSED, false);
					break;
				case FrameType.LAPB_DISC:
					SendControl(FrameType.LAPB_UA, frame.pf, CommandResponseBit.LAPB_RESPONSE);
					LinkDown(ResultCode.LAPB_OK, false);
					break;
				case FrameType.LAPB_DM:
					LinkDown(ResultCode.LAPB_NOTCONNECTED, false);
					break;
			}
		}

		/// <summary>
		/// T1 repeats SABM, DISC or FRMR, or sends the unacknowledged I frames again; after N2
		/// repeats the link is given up with LAPB_TIMEDOUT. T2 sends a pending acknowledgement.
		/// </summary>
		public void OnTimer(int timerNum)
		{
			// A tick queued before the timer was stopped or started again is dropped.
			if (!timers.IsTimerRunning(timerNum))
				return;
			if (timerNum == T2)
			{
				// Ticks less than half a period after StartT2 are taken as stale and ignored. The
				// int subtraction stays correct when TickCount wraps.
				if (Environment.TickCount - parms.t2timer < parms.t2 / 2)
					return;
				timers.StopTimer(T2);
				if ((condition & ConditionFlags.LAPB_ACK_PENDING_CONDITION) != 0)
				{
					condition &= ~ConditionFlags.LAPB_ACK_PENDING_CONDITION;
					SendControl(FrameType.LAPB_RR, PollBit.LAPB_POLLOFF, CommandResponseBit.LAPB_RESPONSE);
				}
				return;
			}
			// The same stale-tick check applies to T1. With t1 = 3000, a tick 1000 ms after
			// StartT1 is ignored.
			if (timerNum != T1 || Environment.TickCount - parms.t1timer < parms.t1 / 2)
				return;
			if (parms.state == Link_State.LAPB_STATE_0)
			{
				StopTimers();
				return;
			}
			// n2count counts repeats. With n2 = 3, the first send and 3 repeats are made, and the
			// fourth expiry gives up.
			if (parms.n2count >= parms.n2)
			{
				log.log("LAPB(%s): S%d N2 exceeded\n", token, (int)parms.state);
				// Only a timeout after our own DISC is reported as a confirmation.
				LinkDown(ResultCode.LAPB_TIMEDOUT, parms.state == Link_State.LAPB_STATE_2);
				return;
			}
			parms.n2count++;
			switch (parms.state)
			{
				case Link_State.LAPB_STATE_1:
					SendControl(FrameType.LAPB_SABM, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_COMMAND);
					break;
				case Link_State.LAPB_STATE_2:
					SendControl(FrameType.LAPB_DISC, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_COMMAND);
					break;
				case Link_State.LAPB_STATE_3:
					RequeueFrames();
					Kick();
					break;
				case Link_State.LAPB_STATE_4:
					TransmitFrmr();
					break;
			}
			StartT1();
		}

		void Kick()
		{
			if (parms.state != Link_State.LAPB_STATE_3 || (condition & ConditionFlags.LAPB_PEER_RX_BUSY_CONDITION) != 0)
				return;
			bool sent = false;
			// Sending stops when the window is full. Frames left in writeQueue go out as
			// acknowledgements free space.
			while (writeQueue.Count > 0 && ackQueue.Count < parms.window)
			{
				var data = writeQueue[0];
				writeQueue.RemoveAt(0);
				Transmit((byte)((vs << 1) | (vr << 5)), data, 0, data.Length, CommandResponseBit.LAPB_COMMAND);
				vs = (vs + 1) % Modulus;
				ackQueue.Add(data);
				sent = true;
			}
			if (sent)
			{
				// Each I frame carries N(R), so no separate acknowledgement is due.
				condition &= ~ConditionFlags.LAPB_ACK_PENDING_CONDITION;
				// A running T1 is not restarted, so it keeps timing from the earlier send.
				if (!timers.IsTimerRunning(T1))
					StartT1();
			}
		}

		/// <summary>
		/// N(R) is valid from V(A) up to V(S).
		/// </summary>
		bool ValidateNr(int nr)
		{
			// Walks forward from V(A) with wrap. For va = 6 and vs = 1, the values 6, 7, 0 and 1
			// are valid.
			for (int vc = va; vc != vs; vc = (vc + 1) % Modulus)
				if (nr == vc)
					return true;
			return nr == vs;
		}

		void FramesAcked(int nr)
		{
			// The count check stops the loop even if V(A) and the queue disagree.
			while (va != nr && ackQueue.Count > 0)
			{
				ackQueue.RemoveAt(0);
				va = (va + 1) % Modulus;
			}
		}

		void CheckIFramesAcked(int nr)
		{
			// Everything is acknowledged, so there is nothing left for T1 to guard.
			if (vs == nr)
			{
				FramesAcked(nr);
				timers.StopTimer(T1);
				parms.n2count = 0;
			}
			else if (va != nr)
			{
				FramesAcked(nr);
				// Partial acknowledgement: T1 restarts for the frames still outstanding.
				StartT1();
			}
		}

		void RequeueFrames()
		{
			// Unacknowledged frames go back ahead of new data in their original order. They are
			// renumbered from V(A).
			writeQueue.InsertRange(0, ackQueue);
			ackQueue.Clear();
			vs = va;
		}

		void ClearQueues()
		{
			writeQueue.Clear();
			ackQueue.Clear();
		}

		void ResetLink()
		{
			StopTimers();
			condition = 0;
			parms.n2count = 0;
			vs = vr = va = 0;
		}

		void EstablishDataLink()
		{
			condition = 0;
			parms.n2count = 0;
			SendControl(FrameType.LAPB_SABM, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_COMMAND);
			StartT1();
			timers.StopTimer(T2);
		}

		void LinkDown(ResultCode reason, bool confirmation)
		{
			ClearQueues();
			StopTimers();
			SetState(Link_State.LAPB_STATE_0);
			if (confirmation)
				upper.disconnectConfirmation(handle, reason);
			else
				upper.disconnectIndication(handle, reason);
		}

		void NrError(lapb_frame frame)
		{
			frmrFrame = frame;
			frmrType = FrmrType.LAPB_FRMR_Z;
			EnterFrameReject();
		}

		void EnterFrameReject()
		{
			TransmitFrmr();
			timers.StopTimer(T2);
			StartT1();
			parms.n2count = 0;
			SetState(Link_State.LAPB_STATE_4);
		}

		/// <summary>
		/// FRMR information: the rejected control field, V(S) and V(R) with the rejected frame's
		/// C/R bit, then the W/X/Y/Z reason bits.
		/// </summary>
		void TransmitFrmr()
		{
			var info = new byte[]
			{
				frmrFrame.control[0],
				(byte)((vs << 1) | (vr << 5) | (frmrFrame.cr == CommandResponseBit.LAPB_RESPONSE ? 0x10 : 0)),
				(byte)frmrType
			};
			Transmit((byte)FrameType.LAPB_FRMR, info, 0, info.Length, CommandResponseBit.LAPB_RESPONSE);
		}

		void EnquiryResponse()
		{
			SendControl(FrameType.LAPB_RR, PollBit.LAPB_POLLON, CommandResponseBit.LAPB_RESPONSE);
			condition &= ~ConditionFlags.LAPB_ACK_PENDING_CONDITION;
		}

		void SendControl(FrameType type, PollBit pf, CommandResponseBit cr)
		{
			int c = (int)type;
			if ((c & 3) == (int)FrameType.LAPB_S)
				c |= vr << 5;
			Transmit((byte)(pf == PollBit.LAPB_POLLON ? c | Control_field_templates.LAPB_SPF : c), null, 0, 0, cr);
		}

		void Transmit(byte control, byte[] info, int offset, int count, CommandResponseBit cr)
		{
			int octets = 0;
			// Address 0 gives no extra octets, only the A/B octet.
			for (uint a = (uint)address; a != 0; a >>= 7)
				octets++;
			var frame = new byte[octets + 2 + count];
			for (int i = 0; i < octets; i++)
				frame[i] = (byte)((((uint)address >> (7 * (octets - 1 - i))) & 0x7f) << 1);
			frame[octets] = AddressOctet(parms.mode, cr);
			frame[octets + 1] = control;
			if (count > 0)
				Buffer.BlockCopy(info, offset, frame, octets + 2, count);
			log.log("LAPB(%s): S%d TX %02x %d bytes\n", token, (int)parms.state, control, count);
			upper.dataTransmit(handle, frame, 0, frame.Length);
		}

		void SetState(Link_State state)
		{
			if (parms.state != state)
				log.log("LAPB(%s): S%d -> S%d\n", token, (int)parms.state, (int)state);
			parms.state = state;
		}

		void StartT1()
		{
			// The start time is kept for the stale-tick check in OnTimer.
			parms.t1timer = Environment.TickCount;
			timers.StartTimer(T1, TimeSpan.FromMilliseconds(parms.t1));
		}

		void StartT2()
		{
			parms.t2timer = Environment.TickCount;
			timers.StartTimer(T2, TimeSpan.FromMilliseconds(parms.t2));
		}

		void StopTimers()
		{
			timers.StopTimer(T1);
			timers.StopTimer(T2);
		}
	}
}
