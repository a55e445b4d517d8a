/*
 * Runs the process as a single instance. It starts logging, takes a named global mutex, and reads
 * command-line switches into GlobalVariable. It then starts a LinkWebsocketManager and blocks on a
 * named manual-reset event until something sets it. The manager is handed a callback that calls
 * Stop, and the code passed to Stop becomes Main's return value. Because the event is named in the
 * Global namespace, any process that opens that name can also signal shutdown. The mutex is
 * released in finally, and logging is cleaned up before returning.
 */
using Newtonsoft.Json.Linq;
using System;
using System.ServiceProcess;
using System.Threading;
using System.Linq;
using System.Diagnostics;

namespace WebsocketConnection
{
    public static class GlobalVariable
    {
        public static bool isDebugLog = false;
        public static string currentRegionCode = "WW";
    }

    static class Program
    {
        private static int _exitCode = 0;
        private static string _appGuid = "_BRIROTIX";

        /// <summary>
        /// Manual reset keeps the event signalled once set, so the wait in Main still returns if
        /// Stop runs before Main reaches it.
        /// </summary>
        private static EventWaitHandle _processStopEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Global\Event_LinkCloudConnection_Terminate");

        /// <summary>
        /// The exit code is stored before the event is set, so Main reads the new value after
        /// waking.
        /// </summary>
        public static void Stop(int exit_code)
        {
            _exitCode = exit_code;
            _processStopEvent.Set();
        }

        static int Main(string[] args)
        {
            LogManager.Init();

            using (var oneInstanceMutex = new Mutex(false, @"Global\" + _appGuid))
            {
                // Wait 0 seconds for the mutex to see if the app is running
                if (!oneInstanceMutex.WaitOne(0, false))
                {
                    LogManager.Log("BriroTix is already running!", LogManager.LogLevel.Critical);
                    // Returns before the try block, so the finally that releases the mutex only
                    // runs when this process owns it.
                    return (1);
                }

                try
                {
                    LogManager.Log("LinkCloudConnection - start", LogManager.LogLevel.Critical);
                    // Pins this thread to en-US so culture-dependent formatting on it does not
                    // follow the machine's settings.
                    Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
                    Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo("en-US");
                    GetInfoFromArg(args);
                    {
                        LinkWebsocketManager wsClient = new LinkWebsocketManager((x) => { Program.Stop(x); });
                        wsClient.Start();
                        _processStopEvent.WaitOne();
                        // Runs only after the stop event has been signalled.
                        wsClient.Stop();
                    }
                }
                catch (Exception ex)
                {
                    LogManager.Log("LinkCloudConnection - Exception: " + ex.Message + ", StackTrace: " + ex.StackTrace, LogManager.LogLevel.Exception);
                }
                finally
                {
                    LogManager.Log("LinkCloudConnection - finally!", LogManager.LogLevel.Critical);
                    oneInstanceMutex.ReleaseMutex();
                }
            }
            LogManager.Cleanup();
            return (_exitCode);
        }

        private static void GetInfoFromArg(string[] args)
        {
            int nLength = args.Count();
            for (int i = 0; i < nLength; i++)
            {
                LogManager.Log(string.Format("GetInfoFromArg - args({0}) value:{1}", i, args[i]), LogManager.LogLevel.Critical);
            }
            // Switches are matched by fixed position: "/d 0 /r EU" sets isDebugLog to false and
            // the region to "EU". "/r EU" on its own is ignored because "/r" is only checked at
            // index 2. Any value other than "0" after "/d" turns debug logging on.
            if (nLength > 1 && args[0] == "/d")
            {
                GlobalVariable.isDebugLog = args[1] != "0";
                LogManager.Log(string.Format("GetInfoFromArg - isDebugLog:{0}", GlobalVariable.isDebugLog), LogManager.LogLevel.Critical);
            }
            if (nLength > 3 && args[2] == "/r")
            {
                GlobalVariable.currentRegionCode = args[3];
                LogManager.Log("GetInfoFromArg - currentRegionCode:" + GlobalVariable.currentRegionCode, LogManager.LogLevel.Critical);
            }
        }

    }
}
