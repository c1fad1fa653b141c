using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnoro.Tests
{
    /// <summary>
    /// Runs the built programs under Mono from the test's output folder, where the build puts
    /// CertUtil.exe, LS.exe, their configuration and the IPC stand-in.
    /// </summary>
    internal static class Mono
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

        public static Process Start(string program, string arguments, IDictionary<string, string> environment = null)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments)
            {
                WorkingDirectory = Bin,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            foreach (KeyValuePair<string, string> pair in environment ?? new Dictionary<string, string>())
                info.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        /// <summary>Runs mono with the arguments to the end; returns the exit code and standard output.</summary>
        public static Tuple<int, string> Run(string arguments)
        {
            using (Process process = Start("mono", arguments))
            {
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "mono " + arguments + " did not end");
                return Tuple.Create(process.ExitCode, output);
            }
        }

        /// <summary>Waits up to a minute for the condition to hold on the file's lines.</summary>
        public static string[] WaitForLines(string path, Func<string[], bool> condition)
        {
            string[] lines = new string[0];
            for (int i = 0; i < 600 && !condition(lines); i++)
            {
                Thread.Sleep(100);
                lines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];
            }
            return lines;
        }
    }
}
