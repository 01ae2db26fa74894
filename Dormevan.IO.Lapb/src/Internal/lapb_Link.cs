using System;

namespace Dormevan.IO.Lapb.Internal
{
    /// <summary>
    /// The values 1 and 2 are distinct numbers, not combinable flags.
    /// </summary>
    enum CommandResponseBit
    {
        LAPB_COMMAND = 1,
        LAPB_RESPONSE = 2,
    }

    enum Link_State
    {
        LAPB_STATE_0 = 0,
        LAPB_STATE_1 = 1,
        LAPB_STATE_2 = 2,
        LAPB_STATE_3 = 3,
        LAPB_STATE_4 = 4,
        LAPB_STATE_5 = 5
    }

    /// <summary>
    /// t1timer, t2timer and n2count hold running values next to the configured t1, t2 and n2.
    /// </summary>
    struct lapb_parms_struct
    {
        public int t1;
        public int t1timer;
        public int t2;
        public int t2timer;
        public int n2;
        public int n2count;
        public int window;
        public Link_State state;
        public int mode;
    }

    /// <summary>
    /// Each condition is its own bit, so several can hold at once. Test or clear one with a mask
    /// without touching the others.
    /// </summary>
    [Flags]
    enum ConditionFlags
    {
        LAPB_ACK_PENDING_CONDITION = 0x01,
        LAPB_REJECT_CONDITION = 0x02,
        LAPB_PEER_RX_BUSY_CONDITION = 0x04,
    }
    /// <summary>
    /// Values are control-field bytes with poll/final clear. The low bits give the class: 0 for I,
    /// 1 for S, 3 for U. For example, SABM is 3 + 0x2c = 0x2f.
    /// </summary>
    enum FrameType
    {
        LAPB_I = 0,
        LAPB_S = 1,
        LAPB_U = 3,

        /// <summary>
        /// Supervisory frames differ only in bits 2 and 3, giving RR 0x01, RNR 0x05 and REJ 0x09.
        /// LAPB_RR has the same value as LAPB_S.
        /// </summary>
        LAPB_RR = (LAPB_S + 0x00),
        LAPB_RNR = (LAPB_S + 0x04),
        LAPB_REJ = (LAPB_S + 0x08),

        LAPB_SABM = (LAPB_U + 0x2c),
        LAPB_SABME = (LAPB_U + 0x6c),
        LAPB_DISC = (LAPB_U + 0x40),
        LAPB_DM = (LAPB_U + 0x0c),
        LAPB_UA = (LAPB_U + 0x60),
        /// <summary>
        /// 3 + 0xac gives 0xaf.
        /// </summary>
        LAPB_XID = (LAPB_U + 0xaC),
        LAPB_FRMR = (LAPB_U + 0x84),
        /// <summary>
        /// LAPB_UI has the same value as LAPB_U (3), so converting 3 back to a name may give either
        /// one.
        /// </summary>
        LAPB_UI = (LAPB_U + 0x00),

        /// <summary>
        /// 0x100 does not fit in a control byte, so it can never match a decoded frame.
        /// </summary>
        LAPB_ILLEGAL = 0x100
    };

    /// <summary>
    /// Each value is a single bit, so several can be ORed into one code.
    /// </summary>
    enum FrmrType
    {
        LAPB_FRMR_W = 1,
        LAPB_FRMR_X = 2,
        LAPB_FRMR_Y = 4,
        LAPB_FRMR_Z = 8,
    }
    enum PollBit
    {
        LAPB_POLLOFF = 0,
        LAPB_POLLON = 1,
    }
    /// <summary>
    /// Members keep the same order as the LAPB_* integers in LapbCodes, so casts between them line
    /// up from 0 to 8.
    /// </summary>
    enum ResultCode
    {
        LAPB_OK,
        LAPB_BADTOKEN,
        LAPB_INVALUE,
        LAPB_CONNECTED,
        LAPB_NOTCONNECTED,
        LAPB_REFUSED,
        LAPB_TIMEDOUT,
        LAPB_NOMEM,
        LAPB_IDLE,
        /// <summary>
        /// Value 9 is past the end of LapbCodes, so it has no integer counterpart there.
        /// </summary>
        LAPB_TRANSMIT_FAILED,
    }
    static class Constants
    {
        /// <summary>
        /// Timer units are milliseconds, so a T1 of 5000 is 5 seconds.
        /// </summary>
        public const int HZ = 1000;
        public const int LAPB_HEADER_LEN = 20;/* LAPB headers */
        public const int MAX_PACKET_HEAD = LAPB_HEADER_LEN; /* Largest amount to reserve */
        public const int MAX_PACKET_TAIL = 2;/* Largest amount to place after DATA to be contigious */
    }
    static class LapbDefaults
    {
        /// <summary>
        /// Mode 0 means standard, SLP and DTE all at once, because each of these options is the
        /// zero bit.
        /// </summary>
        public const int LAPB_DEFAULT_MODE = 0;/* LAPB_STANDARD */
        public const int LAPB_DEFAULT_WINDOW = 7;/* Window=7 */
        public const int LAPB_DEFAULT_T1 = 5000;/* 5 seconds */
        public const int LAPB_DEFAULT_T2 = 1000;/* 1 second */
        public const int LAPB_DEFAULT_N2 = 20;/* N2=20 */
        /// <summary>
        /// Standard mode numbers frames modulo 8 and extended mode modulo 128. The default window
        /// of 7 is the largest that fits modulo 8.
        /// </summary>
        public const int LAPB_SMODULUS = 8;
        /// <summary>
        /// In extended mode the window can go up to 127, one less than the modulus.
        /// </summary>
        public const int LAPB_EMODULUS = 128;
        public const bool EXT_ADDR = true;
        public const int SOS_ADDRESS_FLAG = 0x1800;
    }

    static class LapbCodes
    {
        public const int LAPB_OK  =0   ;   /* OK */
        public const int LAPB_BADTOKEN=1  ;   /* Bad token */
        public const int LAPB_INVALUE = 2;/* Invalid value */
        public const int LAPB_CONNECTED = 3;/* Connected */
        public const int LAPB_NOTCONNECTED = 4;/* Not connected */
        public const int LAPB_REFUSED = 5;/* Refused */
        public const int LAPB_TIMEDOUT = 6;/* Timed out */
        public const int LAPB_NOMEM = 7;/* Not a dynamic mem */
        public const int LAPB_IDLE = 8;/* IDLE timer */
        /// <summary>
        /// The mode values are separate bits (extended 1, MLP 2, DCE 4) that are ORed into a single
        /// mode value. The STANDARD, SLP and DTE choices are the zero state.
        /// </summary>
        public const int LAPB_STANDARD = 0   ;	/* Standard (normal) operation */
        public const int LAPB_EXTENDED = 1;	/* Extended operation */
        public const int LAPB_SLP = 0;/* Single Link Procedures */
        public const int LAPB_MLP = 2;/* Multi Link Procedure */
        public const int LAPB_DTE = 0;/* DTE operation */
        public const int LAPB_DCE = 4;/* DCE operation */
    }
    static class Control_field_templates
    {
        /// <summary>
        /// 0x10 is bit 4 of a one-byte standard control field. 0x01 applies to a byte of the
        /// extended form.
        /// </summary>
        public const byte LAPB_SPF = 0x10;/* Set poll flag */
        public const byte LAPB_EPF = 0x01;/* Clear Start poll flag */
        public const byte LAPB_ADDR_A = 0x03;/* Address A */
        public const byte LAPB_ADDR_B = 0x01;/* Address B (DCE) */
        public const byte LAPB_ADDR_C = 0x0f;/* Address C */
        public const byte LAPB_ADDR_D = 0x07;/* Address D (DTE) */
    }
    /// <summary>
    /// Timers are told apart by number; StartTimer takes the period as a TimeSpan.
    /// </summary>
    interface ITimerControl
    {
        bool IsTimerRunning(int timerNum);
        void StartTimer(int timerNum, TimeSpan period);
        void StopTimer(int timerNum);
    }
}
