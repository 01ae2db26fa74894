/*
 * Extension methods that drive an AT-command modem over an ISerialPort and log every line sent and
 * received. MakeCommand and the MakeRawCommand overloads all end in one routine that drains
 * pending input, writes the command, checks its echo and then reads reply lines until a
 * caller-supplied predicate recognises a final result. An error result can be returned to the
 * caller, turned into an exception, or followed by an AT+CEER query whose answer goes into the
 * exception message. The Traced_ helpers wrap the port's read and write calls and log each line to
 * a TraceSource, by default one whose listener forwards to Trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using TorteBex.Library;
using Dormevan.LPort.OpcServer.Interface;

namespace Dormevan.AtModem
{
    public static class PortHlp
    {
        #region Commands

        /// <summary>
        /// Reply lines are trimmed before they are compared exactly with these arrays, so "OK "
        /// matches but "OK,1" does not.
        /// </summary>
        private static readonly string[] okAnswers = new string[] { "OK" };
        private static readonly string[] noAnswers = new string[] { "NO CARRIER", "BUSY", "NO DIALTONE", "RING" };
        private static readonly string[] errorAnswers = new string[] { "ERROR" };
        

        /// <summary>
        /// Выполняет команду и возвращает ответ модема
        /// </summary>
        public static string MakeCommand(this ISerialPort port, string command)
        {
            // Uses the standard OK, no-connection and ERROR sets and asks the modem for extended
            // error details on failure.
            return MakeCommand(port, command, false);
        }

        /// <summary>
        /// Выполняет команду и возвращает ответ модема
        /// </summary>
        /// <param name="skipExtendedErrorRequest">не запрашивать расширенную информацию об ошибке</param>
        public static string MakeCommand(this ISerialPort port, string command, bool skipExtendedErrorRequest)
        {
            return MakeRawCommand(port, command,
                //как проверять ответ о корректном завершении
                line => okAnswers.Contains(line),
                //как проверять ответ о некорректном завершении
                line => noAnswers.Contains(line),
                //как проверять ошибку в рамках команды
                line => errorAnswers.Contains(line),
                skipExtendedErrorRequest);
        }

        public static string MakeRawCommand(this ISerialPort port, string command,
            //как проверять ответ о корректном завершении
            Getter<bool, string/*line*/> isOkAnswerCheck,
            //как проверять ответ о некорректном завершении
            Getter<bool, string/*line*/> isNoAnswerCheck,
            //как проверять ошибку в рамках команды
            Getter<bool, string/*line*/> isErrorAnswerCheck,
            bool skipExtendedErrorRequest)
        {
            string errorResponse;
            // throwOnError is always true on this path, so errorResponse stays null and is
            // discarded.
            return MakeRawCommand(port, command, isOkAnswerCheck, isNoAnswerCheck, isErrorAnswerCheck, true, out errorResponse, skipExtendedErrorRequest);
        }

        public static string MakeRawCommand(this ISerialPort port, string command,
            //как проверять ответ о корректном завершении
            Getter<bool, string/*line*/> isOkAnswerCheck,
            //как проверять ответ о некорректном завершении
            Getter<bool, string/*line*/> isNoAnswerCheck,
            //как проверять ошибку в рамках команды
            Getter<bool, string/*line*/> isErrorAnswerCheck,
            bool throwOnError,
            out string errorResponse,
            bool skipExtendedErrorRequest)
        {
            // Cleared so that it is null whenever the loop ends on a success line; leftover input
            // is then drained and logged so that it is not read as part of this command's reply.
            errorResponse = null;

            //---------
            Traced_ReadExisting(port);

            //------------
            Traced_WriteLine(port, command);

            //считывается переданная в модем своя собственная команда
            string firstAnswerLine = Traced_ReadLine(port).Trim();

            // The first line read must be blank or equal to the trimmed command, for example "AT"
            // after sending "AT "; any other line throws before the reply is read.
            string checkCommand = command.Trim();
            if (!String.IsNullOrEmpty(firstAnswerLine) && !(firstAnswerLine == checkCommand))
                throw new Exception(String.Format("Ожидалось '' или '{0}', а было получено '{1}'", checkCommand, firstAnswerLine));

            //---------
            List<string> lines = new List<string>();

            // There is no limit on the number of lines: the loop ends only on a line that a
            // predicate recognises, or when ReadLine throws.
            while (true)
            {
                string line = Traced_ReadLine(port).Trim();

                // The OK check runs first, so a line that matches both the OK and the error
                // predicates counts as success.
                if (isOkAnswerCheck(line)) break;

                if (isNoAnswerCheck(line) || isErrorAnswerCheck(line))
                {
                    // With throwOnError false, the failing line is returned through errorResponse,
                    // and the lines collected before it are still returned as the result.
                    if (!throwOnError)
                    {
                        errorResponse = line;
                        break;
                    }

                    if (!skipExtendedErrorRequest)
                    {
                        //расширенная ошибка
                        string commandError_CEER;
                        try
                        {
                            // The nested query passes throwOnError false and
                            // skipExtendedErrorRequest true, so it cannot query AT+CEER again and
                            // returns on ERROR, "+CME ERROR…" or a no-connection line; a line such
                            // as "+CME ERROR: 10" then replaces the collected text, while a plain
                            // ERROR leaves the collected text as the detail.
                            commandError_CEER = MakeRawCommand(port, "AT+CEER",
                                //как проверять ответ о корректном завершении
                                answer => okAnswers.Contains(answer),
                                //как проверять ответ о некорректном завершении
                                answer => noAnswers.Contains(answer),
                                //3.2.40 желательно чтобы он содержал +CME ERROR, т.е. был приемлемый для нас
                                answer => errorAnswers.Contains(answer) || answer.StartsWith("+CME ERROR"),
                                false, out var extendedErrorResponse, true);
                            
                            //если модем ответил +CME ERROR, этот ответ и используется как расширенная ошибка
                            if ((extendedErrorResponse ?? "").StartsWith("+CME ERROR"))
                                commandError_CEER = extendedErrorResponse;
                        }
                        catch (Exception ex)
                        {
                            //если это сработало, то значит первая команда породила какую-либо ошибку. запрашивать подробности которой мы пытались. 
                            throw new Exception(String.Format("Ошибка при обработке команды '{0}': '{1}'", command, line), new Exception("Ошибка при получении расширенной информации об ошибке", ex));
                        }

                        // The message names the command, the failing line and the AT+CEER detail.
                        throw new Exception(String.Format("Ошибка при обработке команды '{0}': '{1}', '{2}'", command, line, commandError_CEER));
                    }
                    else
                    {
                        throw new Exception(String.Format("Ошибка при обработке команды '{0}': '{1}'", command, line));
                    }
                }

                // Blank lines are kept as well; only the joined text is trimmed at the end.
                lines.Add(line);
            }

            // For the replies "", "+CSQ: 20,0", "" and "OK", the list holds "", "+CSQ: 20,0", "",
            // which joins to "\r\n+CSQ: 20,0\r\n" and trims to "+CSQ: 20,0".
            return String.Join("\r\n", lines.ToArray()).Trim();
        }

        #endregion

        #region Read Write прослушиваемые
        /// <summary>
        /// Used by every overload without a TraceSource parameter, which includes all reads and
        /// writes made by MakeRawCommand.
        /// </summary>
        private static readonly TraceSource DefaultTraceSource = new TraceSource("default") { Listeners = { new TraceTraceListener() } };

        public static string Traced_ReadExisting(this ISerialPort port)
        {
            return Traced_ReadExisting(port, DefaultTraceSource);
        }

        public static string Traced_ReadExisting(this ISerialPort port, TraceSource traceSource)
        {
            string line = port.ReadExisting();
            // Drained input is logged with ">>!" to mark it apart from lines read with ">>", and
            // only when there was something to drain.
            if (!String.IsNullOrEmpty(line)) 
                traceSource.TraceInformation("{0} >>! {1}", port.PortName, line);
            return line;
        }

        public static string Traced_ReadLine(this ISerialPort port)
        {
            return Traced_ReadLine(port, DefaultTraceSource);
        }

        /// <summary>
        /// Uses whatever ReadTimeout the port currently has; the timeout overloads below set it
        /// first and do not restore the previous value.
        /// </summary>
        public static string Traced_ReadLine(this ISerialPort port, TraceSource traceSource)
        {
            string line = port.ReadLine();
            traceSource.TraceInformation("{0} >> {1}", port.PortName, line);
            return line;
        }

        public static string Traced_ReadLine(this ISerialPort port, TimeSpan timeout)
        {
            return Traced_ReadLine(port, timeout, DefaultTraceSource);
        }

        public static string Traced_ReadLine(this ISerialPort port, TimeSpan timeout, TraceSource traceSource)
        {
            SetReadTimeout(port, timeout);
            string line = port.ReadLine();
            traceSource.TraceInformation("{0} >> {1}", port.PortName, line);
            return line;
        }

        public static string Traced_ReadTo(this ISerialPort port, string value, TimeSpan timeout)
        {
            return Traced_ReadTo(port, value, timeout, DefaultTraceSource);
        }

        public static string Traced_ReadTo(this ISerialPort port, string value, TimeSpan timeout, TraceSource traceSource)
        {
            SetReadTimeout(port, timeout);
            string line = port.ReadTo(value);
            traceSource.TraceInformation("{0} >> {1}", port.PortName, line);
            return line;
        }

        public static void Traced_WriteLine(this ISerialPort port, string line)
        {
            Traced_WriteLine(port, line, DefaultTraceSource);
        }

        public static void Traced_WriteLine(this ISerialPort port, string line, TraceSource traceSource)
        {
            // The line is logged only after WriteLine returns, so a write that throws leaves no
            // "<<" entry.
            port.WriteLine(line);
            traceSource.TraceInformation("{0} << {1}", port.PortName, line);
        }

        public static void SetReadTimeout(this ISerialPort port, TimeSpan timeout)
        {
            // The cast drops fractional milliseconds: 1.5 seconds gives 1500, and 0.9 milliseconds
            // gives 0.
            port.ReadTimeout = (int)timeout.TotalMilliseconds;
        }

        public static void SetWriteTimeout(this ISerialPort port, TimeSpan timeout)
        {
            port.WriteTimeout = (int)timeout.TotalMilliseconds;
        }

        #endregion
    }
}
