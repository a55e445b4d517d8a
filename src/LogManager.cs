/*
 * Writes formatted log lines to the console and, once tracing has started, also to a native trace
 * library reached through P/Invoke. Init calls the native initializer and only then sets a static
 * flag. Log always writes to the console and forwards to the native WriteLine only while that flag
 * is set. Cleanup clears the flag before calling the native cleanup, so nothing is forwarded after
 * shutdown begins. Exceptions in all three are caught and printed to the console instead of being
 * thrown.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.InteropServices;

namespace WebsocketConnection
{
    class LogManager
    {
        /// <summary>
        /// Shared by the three imported entry points; the library is loaded on the first call, so a
        /// missing or unloadable library surfaces as an exception inside Init, where it is caught
        /// and tracing stays off.
        /// </summary>
        const string Module = @"..\AsusLinkNear\LinkDebugTool.dll";
        public enum LogLevel
        {
            Always,
            Exception,
            Critical,
            Info,
            Debug
        }
        /// <summary>
        /// BOOL Init(void)
        /// </summary>
        [DllImport(Module, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Init")]
        public static extern void WppTraceInit();
        /// <summary>
        /// BOOL Cleanup(void)
        /// </summary>
        [DllImport(Module, CallingConvention = CallingConvention.Cdecl, EntryPoint = "Cleanup")]
        public static extern void WppTraceCleanup();

        /// <summary>
        /// BOOL WriteLine( LPCTSTR DebugString)
        /// </summary>
        [DllImport(Module, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode, EntryPoint = "WriteLine")]
        public static extern void WppTraceWriteLine(
                [MarshalAs(UnmanagedType.LPWStr)] String DebugString
            );

        /// <summary>
        /// Set only after the native Init call returns without throwing; it gates forwarding in
        /// Log.
        /// </summary>
        private static bool blStart = false;

        /// <summary>
        /// Caller name and line are filled in by the compiler, so a call from Main with message
        /// "start" produces "&lt;CloudConnection/Main&gt;[n] start", where n is the calling line.
        /// </summary>
        public static void Log(string message, LogLevel logLevel = LogLevel.Always, [CallerMemberName] string memberName = "", [CallerLineNumber] int sourceLineNumber = 0)
        {
            try
            {
                logLevel = LogLevel.Always;
                string msg = string.Format("<CloudConnection/{0}>[{1}] {2}", memberName, sourceLineNumber, message);
                Console.WriteLine(msg);

                if (blStart)
                    WppTraceWriteLine(msg);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
        private static readonly SemaphoreSlim WrireLogLocker = new SemaphoreSlim(1, 1);

        public static void Init()
        {
            try
            {
                WppTraceInit();
                // Not reached if WppTraceInit throws, so Log then stays console-only.
                blStart = true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("Init() " + e.Message + ", " + e.StackTrace);
            }
        }

        public static void Cleanup()
        {
            try
            {
                // Cleared before the native cleanup so that Log stops forwarding before the native
                // side is torn down.
                blStart = false;
                WppTraceCleanup();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }
    }
}
