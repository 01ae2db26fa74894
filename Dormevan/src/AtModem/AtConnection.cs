/*
 * Opens a modem data connection over a serial port, either by answering an incoming call or by
 * dialling a number, and exposes the connected line as a Stream. Each constructor opens the port
 * if it is closed, builds a Modem, runs Init and then Answer or Dial, and only after that stores
 * the modem, the port and the close flag in fields. The nested StreamWrapper passes each data
 * operation to the port's BaseStream after asking GetStreamError whether the modem still reports a
 * connection. Dispose undoes the setup in reverse order: the modem first, then the port, and the
 * port only when this object opened it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.AtModem
{
    public class AtConnection : IDisposable
    {
        /// <summary>
        /// True only when the constructor found the port closed and opened it itself, so Dispose
        /// leaves a port the caller had already opened untouched.
        /// </summary>
        private bool needSerialPortClose;
        private ISerialPort serialPort;
        private Modem modem;

        /// <summary>
        /// Assigned only after Answer or Dial has returned without throwing; its data operations
        /// throw once the modem stops reporting a connection.
        /// </summary>
        public readonly Stream DataStream;

        #region Answer

        /// <summary>Устанавливает модем в режим ответа на входящий звонок и ожидает соединение.</summary>
        public AtConnection(AtConnectionKind kind, ISerialPort serialPort)
            : this(kind, serialPort, ModemSettings.Default)
        {
        }

        public AtConnection(AtConnectionKind kind, ISerialPort serialPort, ModemSettings modemSettings)
            : this(kind, serialPort, modemSettings, null, null)
        {
        }

        /// <summary>
        /// Every public constructor reassigns this field, falling back to Modem.DefaultTraceSource
        /// when null is passed, so Dispose has somewhere to log its swallowed errors.
        /// </summary>
        private TraceSource traceSource = Modem.DefaultTraceSource;

        public AtConnection(AtConnectionKind kind, ISerialPort serialPort, ModemSettings modemSettings, TraceSource traceSource, IModemStatusCallback modemStatusCallback)
        {
            // Only the Answer kind is accepted here; any other value throws before the port is
            // touched, so nothing needs cleaning up.
            if (kind != AtConnectionKind.Answer)
                throw new Exception(String.Format("Данный конструктор поддерживает только тип соединения:'{0}', а был задан - '{1}'", AtConnectionKind.Answer, kind));

            // вместо null будет точка трассировки по умолчанию
            this.traceSource = (traceSource ?? Modem.DefaultTraceSource);
            // вместо null будет заглушка, не выполняющая никаких действий
            modemStatusCallback = modemStatusCallback ?? Modem.NullStatusCallback;

            //---------
            bool portOpenedHere = false;

            // Two nested try blocks split the cleanup: the inner one disposes the modem if it
            // exists, and the outer one closes the port, but only when this call opened it.
            try
            {
                try
                {
                    if (!serialPort.IsOpen)
                    {
                        // Recorded so that both the outer catch and, later, Dispose close only a
                        // port this object opened.
                        portOpenedHere = true;
                        serialPort.Open();
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // A denied open is reported to the callback as PortBusy, then rethrown to the
                    // outer catch.
                    modemStatusCallback.ReportError(ModemError.PortBusy, ex);
                    throw;
                }

                //---------
                Modem modem = null;
                try
                {
                    // Init and then Answer run on the new modem; the fields below are assigned
                    // only if both succeed, so a failed setup leaves no modem or port stored in
                    // this object.
                    modem = new Modem(serialPort, modemSettings, this.traceSource, modemStatusCallback);
                    modem.Init();
                    modem.Answer();

                    //---------
                    DataStream = new StreamWrapper(serialPort.BaseStream, GetStreamError);
                    this.modem = modem;
                    this.serialPort = serialPort;
                    this.needSerialPortClose = portOpenedHere;
                    //---------
                }
                catch 
                {
                    // modem is still null when the Modem constructor itself threw, and then there
                    // is nothing to dispose.
                    if (modem != null)
                        modem.Dispose();
                    throw;
                }
                //
            }
            catch
            {
                if (portOpenedHere) 
                    serialPort.Close();
                throw;
            }
        }

        #endregion


        #region Call

        /// <summary>Устанавливает модем в режим дозвона и ожидает соединения либо выдачи ошибки.</summary>
        public AtConnection(ISerialPort serialPort, string phone)
            : this(serialPort, phone, ModemSettings.Default)
        {
        }

        public AtConnection(ISerialPort serialPort, string phone, ModemSettings modemSettings)
            : this(serialPort, phone, modemSettings, null)
        {
        }

        public AtConnection(ISerialPort serialPort, string phone, ModemSettings modemSettings, TraceSource traceSource)
            : this(serialPort, phone, modemSettings, traceSource, null)
        {
        }

        /// <summary>
        /// Follows the same open, build, Init, connect and store sequence as the answering
        /// constructor, with Dial in place of Answer and no kind argument to check.
        /// </summary>
        public AtConnection(ISerialPort serialPort, string phone, ModemSettings modemSettings, TraceSource traceSource, IModemStatusCallback modemStatusCallback)
        {
            // вместо null будет точка трассировки по умолчанию
            this.traceSource = (traceSource ?? Modem.DefaultTraceSource);

            // вместо null будет заглушка, не выполняющая никаких действий
            modemStatusCallback = modemStatusCallback ?? Modem.NullStatusCallback;

            //---------
            bool portOpenedHere = false;
            
            try
            {
                // пытаемся открыть порт, если это еще не было сделано
                try
                {
                    if (!serialPort.IsOpen)
                    {
                        portOpenedHere = true;
                        serialPort.Open();
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    // это исключение часто может случаться со 2-й попытки
                    modemStatusCallback.ReportError(ModemError.PortBusy, ex);
                    throw;
                }

                //---------
                Modem modem = new Modem(serialPort, modemSettings, this.traceSource, modemStatusCallback);
                modem.Init();
                try
                {
                    // набираем телефон, ждем ответа

                    modem.Dial(phone);
                    //---------
                    DataStream = new StreamWrapper(serialPort.BaseStream, GetStreamError);
                    this.modem = modem;
                    this.serialPort = serialPort;
                    this.needSerialPortClose = portOpenedHere;

                }
                catch 
                {
                    // A failed Dial disposes the modem and rethrows, so the outer catch can still
                    // close a port opened here.
                    modem.Dispose();
                    throw;
                }
            }
            catch
            {
                if (portOpenedHere) 
                    serialPort.Close();
                throw;
            }
        }

        #endregion

        /// <summary>
        /// Returns the exception the stream should throw, or null while the modem reports a
        /// connection; StreamWrapper throws any non-null value unchanged.
        /// </summary>
        private Exception GetStreamError()
        {
            if (!modem.IsConnected)
                return new Exception("Телефонное соединение разорвано");
            return null;
        }

        /// <summary>
        /// Pass-through Stream over the serial port's BaseStream that checks the connection before
        /// data, length, position and flush calls; the capability and timeout properties skip the
        /// check, so they can still be read after the line drops.
        /// </summary>
        private class StreamWrapper : Stream
        {
            private Stream baseStream;
            private Getter<Exception> errorGetter;

            public StreamWrapper(Stream baseStream, Getter<Exception> errorGetter)
            {
                this.baseStream = baseStream;
                this.errorGetter = errorGetter;
            }

            /// <summary>
            /// A null result from the getter lets the operation proceed; anything else is thrown as
            /// it is.
            /// </summary>
            private void CheckStatus()
            {
                Exception error = errorGetter();
                if (error != null)
                    throw error;
            }

            public override bool CanRead
            {
                get { return baseStream.CanRead; }
            }

            public override bool CanSeek
            {
                get { return baseStream.CanSeek; }
            }

            public override bool CanWrite
            {
                get { return baseStream.CanWrite; }
            }

            public override bool CanTimeout
            {
                get { return baseStream.CanTimeout; }
            }

            public override long Length
            {
                get { CheckStatus(); return baseStream.Length; }
            }

            public override long Position
            {
                get { CheckStatus(); return baseStream.Position; }
                set { CheckStatus(); baseStream.Position = value; }
            }

            public override int ReadTimeout
            {
                get { return baseStream.ReadTimeout; }
                set { baseStream.ReadTimeout = value; }
            }

            public override int WriteTimeout
            {
                get { return baseStream.WriteTimeout; }
                set { baseStream.WriteTimeout = value; }
            }

            /// <summary>
            /// The connection is checked before the asynchronous read starts, so a dropped line
            /// fails here instead of in EndRead.
            /// </summary>
            public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                CheckStatus();
                return baseStream.BeginRead(buffer, offset, count, callback, state);
            }

            public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
            {
                CheckStatus();
                return baseStream.BeginWrite(buffer, offset, count, callback, state);
            }

            public override int EndRead(IAsyncResult asyncResult)
            {
                //проверки(включая проверку на ошибку соединения) надо делать в Begin методах
                //это нужно для того, чтобы не возникло блокирования операции ввода-вывода здесь
                return baseStream.EndRead(asyncResult);
            }

            public override void EndWrite(IAsyncResult asyncResult)
            {
                //проверки(включая проверку на ошибку соединения) надо делать в Begin методах
                //это нужно для того, чтобы не возникло блокирования операции ввода-вывода здесь
                baseStream.EndWrite(asyncResult);
            }

            public override void Flush()
            {
                CheckStatus();
                baseStream.Flush();
            }

            /// <summary>
            /// The check runs once on entry: if the line drops while the base Read is blocked, this
            /// call does not notice, and the next call throws.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                CheckStatus();
                return baseStream.Read(buffer, offset, count);
            }

            public override int ReadByte()
            {
                CheckStatus();
                return baseStream.ReadByte();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                CheckStatus();
                return baseStream.Seek(offset, origin);
            }

            public override void SetLength(long value)
            {
                CheckStatus(); 
                baseStream.SetLength(value);
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                CheckStatus();
                baseStream.Write(buffer, offset, count); 
            }

            public override void WriteByte(byte value)
            {
                CheckStatus();
                baseStream.WriteByte(value);
            }
        }

        #region IDisposable Members

        /// <summary>Разрывает соединение.</summary>
        public void Dispose()
        {
            // The modem is disposed first, and its errors are traced and swallowed, so the port
            // close below is still attempted.
            try
            {
                modem.Dispose();
            }
            catch (Exception ex)
            {
                traceSource.TraceEvent(TraceEventType.Error, 0, ExceptionHlp3.ToDisplayMessage(ex));
                //проигнорировано
            }

            // Closes the port only when the constructor opened it, leaving a port owned by the
            // caller open.
            if (needSerialPortClose)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception ex)
                {
                    traceSource.TraceEvent(TraceEventType.Error, 0, ExceptionHlp3.ToDisplayMessage(ex));
                    //проигнорировано
                }
            }
        }
    }

    #endregion
}
