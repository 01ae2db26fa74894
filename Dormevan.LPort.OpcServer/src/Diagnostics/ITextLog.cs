/*
 * A disposable sink for log text, written in pieces or as whole lines.
 */
using System;

namespace Dormevan.LPort.OpcServer.Diagnostics
{
    internal interface ITextLog : IDisposable
	{
		void Write(string text);
		void WriteLine(string text);
	}
}
