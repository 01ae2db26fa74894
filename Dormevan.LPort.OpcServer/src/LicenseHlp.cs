/*
 * Asks the user on the console to accept a license text once and remembers acceptance with a
 * marker file. AcceptLicense prints the whole text, then prompts until it gets a yes or no answer.
 * The file also contains a console dump of process environment details.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using TorteBex.Library;

namespace Dormevan.LPort.OpcServer
{
    public static class LicenseHlp
    {
        /// <summary>
        /// Writes command line, directories, user, OS and runtime facts, plus every environment
        /// variable and logical drive, to standard output.
        /// </summary>
        private static void LogEnv()
        {
            Console.WriteLine();
            Console.WriteLine("-- Environment members --");

            Console.WriteLine("CommandLine: {0}", Environment.CommandLine);
            string[] arguments = Environment.GetCommandLineArgs();
            Console.WriteLine("GetCommandLineArgs: {0}", string.Join(", ", arguments));

            Console.WriteLine("CurrentDirectory: {0}", Environment.CurrentDirectory);
            Console.WriteLine("ExitCode: {0}", Environment.ExitCode);
            Console.WriteLine("HasShutdownStarted: {0}", Environment.HasShutdownStarted);
            Console.WriteLine("MachineName: {0}", Environment.MachineName);
            Console.WriteLine("NewLine: {0}  first line{0}  second line{0}  third line", Environment.NewLine);
            Console.WriteLine("OSVersion: {0}", Environment.OSVersion.ToString());
            Console.WriteLine("StackTrace: '{0}'", Environment.StackTrace);
            Console.WriteLine("SystemDirectory: {0}", Environment.SystemDirectory);
            Console.WriteLine("TickCount: {0}", Environment.TickCount);
            Console.WriteLine("UserDomainName: {0}", Environment.UserDomainName);
            Console.WriteLine("UserInteractive: {0}", Environment.UserInteractive);
            Console.WriteLine("UserName: {0}", Environment.UserName);
            Console.WriteLine("Version: {0}", Environment.Version.ToString());
            Console.WriteLine("WorkingSet: {0}", Environment.WorkingSet);

            Console.WriteLine("GetEnvironmentVariable: {0}  My temporary directory is {1}.",
                "", Environment.GetEnvironmentVariable("TEMP"));

            Console.WriteLine("GetEnvironmentVariables: ");
            foreach (System.Collections.DictionaryEntry de in Environment.GetEnvironmentVariables())
            {
                Console.WriteLine("  {0} = {1}", de.Key, de.Value);
            }

            Console.WriteLine("GetFolderPath: {0}", Environment.GetFolderPath(Environment.SpecialFolder.System));

            string[] drives = Environment.GetLogicalDrives();
            Console.WriteLine("GetLogicalDrives: {0}", string.Join(", ", drives));
        }

        public static bool AcceptLicense(string filename)
        {
            // The process-level WARPORIGDIR variable is set to the current directory before any
            // check, so it is set even when the license was already accepted.
            Environment.SetEnvironmentVariable("WARPORIGDIR", Environment.CurrentDirectory);
            // The marker name uses only the file name and resolves against the current directory.
            // So "docs/license.txt" gives ".license.txt.accepted" in the working directory, not
            // beside the license.
            string acceptedFilename = "." + Path.GetFileName(filename) + ".accepted";
            if (File.Exists(acceptedFilename))
                return true;

            foreach (string line in File.ReadLines(filename, Encoding.UTF8))
            {
                Console.WriteLine(line);
            }
            string userAnswer;
            // Only NO or НЕТ leaves the loop with false; any other answer repeats the prompt.
            do
            {
                Console.WriteLine("");
                Console.WriteLine("Вы принимаете условия лицензионного соглашения?");
                Console.Write("Введите ДА или YES, чтобы принять; НЕТ или NO, чтобы отвергнуть: ");
                // Case is folded before comparing, so "yes" or "да" also accept. Acceptance writes
                // an empty marker so later runs skip the prompt.
                userAnswer = Console.ReadLine().ToUpper();
                if (userAnswer == "YES" || userAnswer == "ДА")
                {
                    File.WriteAllText(acceptedFilename, "", Encoding.UTF8);
                    return true;
                }
            }
            while (userAnswer != "NO" && userAnswer != "НЕТ");
            return false;
        }
    }
}
