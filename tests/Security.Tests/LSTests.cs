/*
 * Drives the LS executable through file-backed IPC: request lines go into the input file and LS's
 * posts and log lines are read from the output file. LS is run under /start, under mono-service
 * and under installutil. IPCTests then checks the IPC layer on its own through a module that
 * records each native call and echoes posts and sends back through the callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Melnoro.MediaGateway.Interop;
using Xunit;

namespace Melnoro.Tests
{
    /// <summary>
    /// Each test gets its own instance, so the temporary folder and the IPC files are unique per
    /// test and are removed in Dispose.
    /// </summary>
    public class LSTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ls-" + Guid.NewGuid().ToString("N"));
        private readonly string input, output;
        private readonly Dictionary<string, string> environment;

        public LSTests()
        {
            Directory.CreateDirectory(folder);
            input = Path.Combine(folder, "in");
            output = Path.Combine(folder, "out");
            // These two variables tell the started LS process which files to use for IPC input and
            // output.
            environment = new Dictionary<string, string> { { "MELNORO_IPC_IN", input }, { "MELNORO_IPC_OUT", output } };
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// A result is a post whose command is GetCert_Result, matched as a space-delimited token.
        /// </summary>
        private static bool IsResult(string line)
        {
            return line.StartsWith("post ") && line.Contains(" GetCert_Result ");
        }

        /// <summary>
        /// Returns the text after the key up to the next whitespace, or an empty string if the key
        /// is absent; a value containing spaces is therefore cut short, which is why mresult is
        /// checked with Contains instead.
        /// </summary>
        private static string Value(string line, string key)
        {
            return Regex.Match(line, " " + key + "=(\\S*)").Groups[1].Value;
        }

        /// <summary>Runs LS /start on the request lines until the output holds what is awaited, then presses Enter.</summary>
        private string[] Serve(Func<string[], bool> awaited, params string[] requests)
        {
            File.WriteAllLines(input, requests);
            using (Process ls = Mono.Start("mono", "LS.exe /start", environment))
            {
                // The output is read until the predicate holds; only then is Enter written, and LS
                // must exit within 60 seconds.
                string[] lines = Mono.WaitForLines(output, awaited);
                ls.StandardInput.WriteLine();
                Assert.True(ls.WaitForExit(60000), "LS did not stop on Enter");
                return lines;
            }
        }

        [Fact]
        public void StartAnswersEachGetCertWithItsResultAndStopsOnEnter()
        {
            string[] results = Serve(lines => lines.Count(IsResult) == 2,
                "GetCert fqdn=localhost device_id=dev1 user=alice@example.com ext=1001 pin=1234",
                "GetCert fqdn=localhost device_id=dev2 user=bob@example.com ext=1002 pin=4321").Where(IsResult).ToArray();

            Assert.Equal(new[] { "dev1", "dev2" }, results.Select(line => Value(line, "device_id")));
            foreach (string result in results)
            {
                Assert.Equal("-1", Value(result, "rvalue"));
                Assert.Equal("failed", Value(result, "rstatus"));
                // The doubled backslash in the literal matches the two characters backslash and n,
                // so the result line carries the message's newline in escaped form.
                Assert.Contains(" mresult=Failed to get WebTicket\\n", result);
            }
        }

        [Fact]
        public void GetCertLackingAValueIsLoggedAndLeftUnanswered()
        {
            // A request without a pin is logged with a KeyNotFoundException that names the missing
            // key, and LS posts no result for it.
            string[] lines = Serve(all => all.Any(line => line.Contains("KeyNotFoundException")),
                "GetCert fqdn=localhost device_id=dev1 user=alice@example.com ext=1001");

            Assert.Contains("log +Message 'GetCert'", lines);
            Assert.Contains(lines, line => line.StartsWith("log System.Collections.Generic.KeyNotFoundException") && line.Contains("'pin'"));
            Assert.DoesNotContain(lines, IsResult);
        }

        [Fact]
        public void ServiceUnderMonoServiceAnswersGetCertAndStopsWhenTold()
        {
            string lockFile = Path.Combine(folder, "ls.lock");
            File.WriteAllLines(input, new[] { "GetCert fqdn=localhost device_id=dev1 user=alice@example.com ext=1001 pin=1234" });
            // The lock file receives the service's process id, and the -d option sets the working
            // directory to the binaries.
            Mono.Start("mono-service", "-l:" + lockFile + " -d:" + Mono.Bin + " LS.exe", environment).WaitForExit();

            string result = Mono.WaitForLines(output, lines => lines.Any(IsResult)).Single(IsResult);
            string pid = File.ReadAllText(lockFile).Trim();
            // The service is stopped with a plain kill of the recorded process id.
            Process.Start("kill", pid).WaitForExit();

            // Waits until the process's cmdline file yields no lines, which is taken to mean the
            // process has gone.
            Assert.Empty(Mono.WaitForLines("/proc/" + pid + "/cmdline", lines => lines.Length == 0));
            Assert.Equal("failed", Value(result, "rstatus"));
        }

        [Fact]
        public void InstallUtilRunsTheProjectInstaller()
        {
            // Installing and uninstalling must both exit with 0 and print the installer's commit
            // and after-uninstall hooks.
            Tuple<int, string> install = Mono.Run("/usr/lib/mono/4.5/installutil.exe LS.exe");
            Tuple<int, string> uninstall = Mono.Run("/usr/lib/mono/4.5/installutil.exe /u LS.exe");

            Assert.Equal(0, install.Item1);
            Assert.Contains("OnCommitted", install.Item2);
            Assert.Equal(0, uninstall.Item1);
            Assert.Contains("OnAfterUninstall", uninstall.Item2);
        }
    }

    /// <summary>
    /// The rules of IPC, through a module that records the argument layout of each call and, for
    /// a post, hands the same arguments back to the callback as the engine delivers a message.
    /// </summary>
    public class IPCTests : IPC.IModule
    {
        /// <summary>
        /// Matches the native callback signature: an array of string pointers, its count and the
        /// user data pointer passed through unchanged.
        /// </summary>
        private delegate void Callback(IntPtr values, int valueCount, IntPtr userData);

        private readonly List<string[]> calls = new List<string[]>();

        /// <summary>
        /// Reads length pointers to NUL-terminated UTF-8 strings and records them as one call.
        /// Returning 7 lets the tests see that Start and Stop pass the module's result straight
        /// through.
        /// </summary>
        public int Call(IntPtr sa, int length, IntPtr callback, IntPtr userData)
        {
            IntPtr[] pointers = new IntPtr[length];
            Marshal.Copy(sa, pointers, 0, length);
            calls.Add(pointers.Select(pointer =>
            {
                int size = 0;
                while (Marshal.ReadByte(pointer, size) != 0)
                    size++;
                byte[] bytes = new byte[size];
                Marshal.Copy(pointer, bytes, 0, size);
                return Encoding.UTF8.GetString(bytes);
            }).ToArray());
            if (calls.Last()[0] == "post")
                Marshal.GetDelegateForFunctionPointer(callback, typeof(Callback)).DynamicInvoke(sa, length, userData);
            if (calls.Last()[0] == "send")
            {
                // The reply names its first key twice.
                pointers[7] = pointers[5];
                // Pinned so that the address handed to the callback stays valid until the callback
                // returns.
                GCHandle reply = GCHandle.Alloc(pointers, GCHandleType.Pinned);
                Marshal.GetDelegateForFunctionPointer(callback, typeof(Callback)).DynamicInvoke(reply.AddrOfPinnedObject(), length, userData);
                reply.Free();
            }
            return 7;
        }

        [Fact]
        public void StartPadsToFiveArgumentsAndStopSendsFive()
        {
            // Without a module Start returns -1 and records nothing, so calls[0] is the later
            // start.
            Assert.Equal(-1, IPC.Start(null, "CON", new string[0]));
            Assert.Equal(7, IPC.Start(this, "CON", new[] { "GetCert" }));
            Assert.Equal(7, IPC.Stop());

            // Start and Stop always pass five strings, padding missing arguments with empty
            // strings.
            Assert.Equal(new[] { "start", "CON", "GetCert", "", "" }, calls[0]);
            Assert.Equal(new[] { "stop", "", "", "", "" }, calls[1]);
        }

        [Fact]
        public void SendResultPostsTheAnswerThatMessageFromArgsReadsBack()
        {
            IPC.Message received = null;
            // IPC.OnMessage is static, so the handler is removed in the finally block to keep it
            // from firing in other tests.
            IPC.OnMessageEventHandler handler = (sender, message) => received = message;
            IPC.Message msg = new IPC.Message { guid = "g1", msgGuid = "m1", command = "GetCert" };
            msg.values["mresult"] = "Failed to get WebTicket";
            // A non-ASCII user name checks that strings make the UTF-8 round trip unchanged.
            msg.values["user"] = "j\u00f6rg@example.com";
            IPC.Start(this, "CON", new[] { "GetCert" });
            IPC.OnMessage += handler;
            try
            {
                IPC.SendResult(msg, -1, "failed");
            }
            finally
            {
                IPC.OnMessage -= handler;
            }

            // The post layout is the verb, an empty target, guid, message guid, the command with
            // _Result appended, then the key-value pairs in insertion order, then rvalue and
            // rstatus; a separator log line follows.
            Assert.Equal(new[] { "post", "", "g1", "m1", "GetCert_Result", "mresult", "Failed to get WebTicket", "user", "j\u00f6rg@example.com", "rvalue", "-1", "rstatus", "failed" }, calls[1]);
            Assert.Equal(new[] { "log", "===========================" }, calls[2]);
            Assert.Equal("g1", received.guid);
            Assert.Equal("m1", received.msgGuid);
            Assert.Equal("GetCert_Result", received.command);
            Assert.Equal(msg.values, received.values);
        }

        [Fact]
        public void SendMsgLogsAReplyItCannotReadAndReturnsNull()
        {
            IPC.Message msg = new IPC.Message { guid = "g1", msgGuid = "m1", command = "GetCert" };
            msg.values["fqdn"] = "localhost";
            msg.values["pin"] = "1234";
            IPC.Start(this, "CON", new[] { "GetCert" });

            // The doubled key in the echoed reply makes it unreadable. SendMsg returns null and
            // logs an ArgumentException as the next call.
            Assert.Null(IPC.SendMsg(msg, "peer"));
            Assert.Equal(new[] { "send", "peer", "g1", "m1", "GetCert", "fqdn", "localhost", "pin", "1234" }, calls[1]);
            Assert.StartsWith("System.ArgumentException", calls[2][1]);
        }
    }
}
