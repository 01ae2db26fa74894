/*
 * Builds a frame of XID commands. Each Add_ method appends one command, and GetBytes writes the
 * commands in insertion order, each as an id byte, a length byte and then the parameter bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Dormevan.LPort.Trf
{
	class XidFrame
	{
		class XidCommand
		{
			public XidCommandId Id;
			public byte[] Parameters;
		}
		List<XidCommand> commands = new List<XidCommand>();

		public byte[] GetBytes()
		{
			using var ms = new MemoryStream();
			using (var bw = new BinaryWriter(ms))
			{
				foreach (var command in commands)
				{
					bw.Write((byte)command.Id);
					// The length field is one byte, so a single command's parameters must stay
					// within 255 bytes.
					bw.Write((byte)command.Parameters.Length);
					bw.Write(command.Parameters);
				}
			}
			return ms.ToArray();
		}

		public void AddCommand(XidCommandId commandId, byte[] parameters)
		{
			commands.Add(new XidCommand { Id = commandId, Parameters = parameters });
		}

		public void Add_SyncTime(uint praktikaTime)
		{
			// The uint is written as four bytes in BitConverter's machine byte order, which is
			// little-endian on common platforms.
			AddCommand(XidCommandId.SyncTime, BitConverter.GetBytes(praktikaTime));
		}

		public void Add_SetSosPhone_Legacy(uint phone)
		{
			AddCommand(XidCommandId.SetSosPhone_Legacy, BitConverter.GetBytes(phone));
		}

		public void Add_SetSosPhone(string phone)
		{
			// A null phone becomes an empty parameter with length byte 0. Encoding.ASCII replaces
			// any non-ASCII character with '?'.
			phone = phone ?? "";
			AddCommand(XidCommandId.SetSosPhone, Encoding.ASCII.GetBytes(phone));
		}

		public void Add_SetSelfPhone(string phone)
		{
			phone = phone ?? "";
			AddCommand(XidCommandId.SetSelfPhone, Encoding.ASCII.GetBytes(phone));
		}

		public void Add_SetTime_WithArchiveReset(uint praktikaTime)
		{
			AddCommand(XidCommandId.SetTime_WithArchiveReset, BitConverter.GetBytes(praktikaTime));
		}
	}
}
