/*
 * Carries one command exchanged with a device: which device and configuration it targets, when it
 * was stamped, what command it is, and an optional byte payload. ToString formats every field for
 * tracing, including the payload as hex pairs.
 */
using TorteBex.Library;
using Dormevan.LPort.Remote;
using System;
namespace Dormevan.LPort.Trf
{
public class Packet
{
	public int DeviceId;
	public int ConfigId;
	public DateTime TimeStamp;
	public CommandId CommandId;
	public byte[] Data;
	/// <summary>
	/// No constructor sets this flag, so a new packet starts with it false.
	/// </summary>
	public bool IsLast;

	public Packet() { }

	/// <summary>
	/// Leaves Data null; ToString passes Data through OrEmpty before using it.
	/// </summary>
	public Packet(int deviceId, int configId, DateTime timeStamp, CommandId commandId)
		: this(deviceId, configId, timeStamp, commandId, null)
	{
	}

	public Packet(int deviceId, int configId, DateTime timeStamp, CommandId commandId, byte[] data)
	{
		DeviceId = deviceId;
		ConfigId = configId;
		TimeStamp = timeStamp;
		CommandId = commandId;
		Data = data;
	}

	public override string ToString()
	{
		return string.Format("{0} (DeviceId = {1}, ConfigId = {2}, TimeStamp = {3}, Data.Length = {4}, IsLast = {5}), Data = {6}",
			this.CommandId, this.DeviceId, this.ConfigId, this.TimeStamp, this.Data.OrEmpty().Length, this.IsLast, BitConverter.ToString(this.Data.OrEmpty()));
	}
}
}
