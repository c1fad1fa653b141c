/*
 * Bridges managed code and a native IPC module. Every call is sent as an array of pointers to
 * NUL-terminated UTF-8 strings, plus a native callback pointer, through IModule.Call. Start must
 * run first, because it stores the module. Until then every call returns -1, and Log output is
 * dropped. Incoming messages come back through one callback and are raised as OnMessage. Replies
 * to SendMsg come through a second callback, which writes them into a static field that SendMsg
 * reads once the native call returns. Messages share one layout in both directions: function,
 * target, guid, msgGuid, command, and then alternating keys and values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Melnoro.MediaGateway.Interop
{
    public class IPC
    {
        public class Message
        {
            public string guid;
            public string msgGuid;
            public string command;
            public Dictionary<string, string> values = new Dictionary<string, string>();
        }

        public interface IModule
        {
            /// <summary>
            /// sa points to length string pointers. callback is a native function pointer taken
            /// from one of the delegates below.
            /// </summary>
            int Call(IntPtr sa, int length, IntPtr callback, IntPtr userData);
        }

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate void IPCCallManagedDelegate(IntPtr va, int valueCount, IntPtr userData);

        public delegate void OnMessageEventHandler(object sender, Message msg);

        public static event OnMessageEventHandler OnMessage;

        private static Message sendMessageResult = null;
        /// <summary>
        /// Keeping the delegates in static fields keeps them alive for as long as the function
        /// pointers made from them may be called from native code.
        /// </summary>
        private static IPCCallManagedDelegate ipcCallManagedDelegate = new IPCCallManagedDelegate(ipcCallCallback);
        private static IPCCallManagedDelegate ipcCallSendManagedDelegate = new IPCCallManagedDelegate(ipcCallCallbackSend);
        private static IntPtr dOnMessage = Marshal.GetFunctionPointerForDelegate<IPCCallManagedDelegate>(ipcCallManagedDelegate);
        private static IntPtr dOnMessageSend = Marshal.GetFunctionPointerForDelegate<IPCCallManagedDelegate>(ipcCallSendManagedDelegate);
        private static IModule module = null;
        /// <summary>
        /// Writes no byte order mark and throws on invalid bytes, so malformed UTF-8 from native
        /// code raises an exception rather than being replaced.
        /// </summary>
        private static UTF8Encoding utf8 = new UTF8Encoding(false, true);

        /// <summary>
        /// Counts bytes up to the first NUL and decodes them. A null pointer or a string that
        /// starts with NUL gives string.Empty.
        /// </summary>
        private static string PtrToStringUtf8(IntPtr value)
        {
            int length = 0;
            while (value != IntPtr.Zero && Marshal.ReadByte(value, length) != 0)
                length++;
            if (length < 1)
                return string.Empty;

            byte[] buffer = new byte[length];
            Marshal.Copy(value, buffer, 0, buffer.Length);
            return utf8.GetString(buffer);
        }

        /// <summary>
        /// The caller owns the returned memory and must release it with Marshal.FreeHGlobal. A null
        /// or empty string becomes a single NUL byte; "ab" becomes the three bytes 'a', 'b', 0.
        /// </summary>
        private static IntPtr StringToHGlobalUtf8(string str)
        {
            byte[] buffer = new byte[1];
            if (!string.IsNullOrEmpty(str))
            {
                byte[] bytes = utf8.GetBytes(str);
                buffer = new byte[bytes.Length + 1];
                bytes.CopyTo(buffer, 0);
                buffer[bytes.Length] = 0;
            }

            IntPtr ptr = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, ptr, buffer.Length);
            return ptr;
        }

        /// <summary>
        /// Entries 0 and 1 (function and target) are skipped. With valueCount 9, the pairs are read
        /// from (5,6) and (7,8). Fewer than five entries, or a key with no value, throws
        /// IndexOutOfRangeException. A repeated key makes Dictionary.Add throw.
        /// </summary>
        private static Message MessageFromArgs(IntPtr values, int valueCount)
        {
            IntPtr[] pointers = new IntPtr[valueCount];
            Marshal.Copy(values, pointers, 0, valueCount);

            Message message = new Message();
            message.guid = PtrToStringUtf8(pointers[2]);
            message.msgGuid = PtrToStringUtf8(pointers[3]);
            message.command = PtrToStringUtf8(pointers[4]);
            for (int i = 5; i < valueCount; i += 2)
            {
                string key = PtrToStringUtf8(pointers[i]);
                string value = PtrToStringUtf8(pointers[i + 1]);
                message.values.Add(key, value);
            }
            return message;
        }

        /// <summary>
        /// Exceptions from decoding or from subscribers are caught here, so none unwind into the
        /// native caller. Log itself calls the native module again from inside this callback.
        /// </summary>
        private static void ipcCallCallback(IntPtr values, int valueCount, IntPtr userData)
        {
            Log("===========================");
            // With no subscriber, the message is not decoded at all.
            if (OnMessage != null)
            {
                try
                {
                    Message message = MessageFromArgs(values, valueCount);
                    OnMessage(null, message);
                }
                catch (Win32Exception ex)
                {
                    Log("Excepion occured: {0} - {1}", ex.HResult, ex.Message);
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Runs during the native send call and leaves the reply in a static field that SendMsg
        /// reads once the call returns. A reply that cannot be read is logged, so no exception
        /// unwinds into the native caller.
        /// </summary>
        private static void ipcCallCallbackSend(IntPtr values, int valueCount, IntPtr userData)
        {
            try
            {
                sendMessageResult = MessageFromArgs(values, valueCount);
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
            }
        }

        private static int ipcCallInternal(string[] args, IntPtr cb)
        {
            int result = -1;
            try
            {
                if (module == null)
                    return -1;

                IntPtr[] pointers = new IntPtr[args.Length];
                for (int i = 0; i < args.Length; i++)
                    pointers[i] = StringToHGlobalUtf8(args[i]);

                // Pinning keeps the pointer array at a fixed address while native code reads it.
                GCHandle handle = GCHandle.Alloc(pointers, GCHandleType.Pinned);
                try
                {
                    result = module.Call(handle.AddrOfPinnedObject(), pointers.Length, cb, (IntPtr)33);
                }
                finally
                {
                    // The strings are freed only after Call returns or throws, so native code must
                    // not keep them.
                    for (int i = 0; i < args.Length; i++)
                    {
                        if (pointers[i] != IntPtr.Zero)
                            Marshal.FreeHGlobal(pointers[i]);
                    }
                    handle.Free();
                }
            }
            catch (Win32Exception ex)
            {
                // After a Win32Exception, result stays at -1. Other exceptions reach the caller,
                // although the finally block has already run.
                Console.WriteLine("{0}: {1}", ex.HResult, ex.Message);
            }
            return result;
        }

        private static int ipcCall(string function, Message msg, string target, IntPtr cb)
        {
            // The array holds five fixed entries plus two per value, so a message with two values
            // gives nine. MessageFromArgs reads the same layout back.
            string[] args = new string[5 + msg.values.Count * 2];
            args[0] = function;
            args[1] = target;
            args[2] = msg.guid;
            args[3] = msg.msgGuid;
            args[4] = msg.command;

            int index = 5;
            foreach (KeyValuePair<string, string> pair in msg.values)
            {
                args[index] = pair.Key;
                args[index + 1] = pair.Value;
                index += 2;
            }
            return ipcCallInternal(args, cb);
        }

        /// <summary>
        /// Stores the module before making the call, so the start call itself can go through. Args
        /// shorter than three are padded with empty strings: {"GetCert"} becomes {"start", name,
        /// "GetCert", "", ""}.
        /// </summary>
        public static int Start(IModule m, string name, string[] args)
        {
            module = m;

            List<string> list = new List<string>();
            list.Add("start");
            list.Add(name);
            list.AddRange(args);
            if (args.Length < 3)
            {
                for (int i = args.Length; i < 3; i++)
                    list.Add("");
            }
            return ipcCallInternal(list.ToArray(), dOnMessage);
        }

        public static int Stop()
        {
            // Sends five entries, the same length as a padded start call.
            return ipcCallInternal(new string[] { "stop", "", "", "", "" }, dOnMessage);
        }

        /// <summary>
        /// Returns null if the native side never invokes the send callback or its reply cannot be
        /// read. The result is shared static state, so concurrent sends see each other's replies.
        /// </summary>
        public static Message SendMsg(Message msg, string target)
        {
            // Clearing the field first means a reply left over from an earlier send is not
            // returned. The native return code from ipcCall is discarded.
            sendMessageResult = null;
            ipcCall("send", msg, target, dOnMessageSend);
            return sendMessageResult;
        }

        public static int PostMsg(Message msg, string target)
        {
            // Returns the native result code. Messages that arrive through this callback are
            // raised as OnMessage.
            return ipcCall("post", msg, target, dOnMessage);
        }

        /// <summary>
        /// Modifies the caller's message in place: "GetCert" becomes "GetCert_Result", and rvalue
        /// and rstatus are added or overwritten. The message is then posted with an empty target.
        /// </summary>
        public static int SendResult(Message msg, int ret_value, string ret_status)
        {
            msg.command = msg.command + "_Result";
            msg.values["rvalue"] = ret_value.ToString();
            msg.values["rstatus"] = ret_status;
            return PostMsg(msg, "");
        }

        public static void Log(string str)
        {
            // Only two entries are passed, so native code receives length 2 for log calls.
            string[] args = new string[] { "log", str };
            try
            {
                ipcCallInternal(args, dOnMessage);
            }
            catch (Win32Exception ex)
            {
                Console.WriteLine("{0}: {1}", ex.HResult, ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        public static void Log(string str, object arg0)
        {
            Log(string.Format(str, arg0));
        }

        public static void Log(string str, object arg0, object arg1)
        {
            Log(string.Format(str, arg0, arg1));
        }

        public static void Log(string str, object arg0, object arg1, object arg2)
        {
            Log(string.Format(str, arg0, arg1, arg2));
        }

        public static void Log(string str, object arg0, object arg1, object arg2, object arg3)
        {
            Log(string.Format(str, arg0, arg1, arg2, arg3));
        }

        public static void LogException(Exception ex)
        {
            LogException(ex, string.Empty);
        }

        /// <summary>
        /// Logs the message line, then the full text of the exception, and then one level of inner
        /// exception. Deeper inner exceptions appear only inside the ToString text.
        /// </summary>
        public static void LogException(Exception ex, string message)
        {
            if (!string.IsNullOrEmpty(message))
                Log("{0}: {1}", message, ex.Message);
            else
                Log("Exception occured: {0}", ex.Message);

            Log("Details:\n{0}", ex.ToString());
            if (ex.InnerException != null)
            {
                Log("Inner exception: {0}", ex.InnerException.Message);
                Log("Details:\n{0}", ex.InnerException.ToString());
            }
        }
    }
}
