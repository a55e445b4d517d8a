/*
 * Starts the command service only after checking the signatures of listed module files, and stops
 * that service again. Start looks for each entry of ModuleList.moduleCheckList in the directory of
 * the running assembly and asks ModuleChecker.IsTrusted about each file that exists.
 * CommandManager.Instance.Start is called only when every listed file exists and passes; otherwise
 * Program.Stop(1) is called. Stop calls Stop on the same CommandManager instance, logging any
 * failure instead of passing it on.
 */
using WebsocketConnection.Utils;
using System.Reflection;
using System;
using System.IO;

namespace WebsocketConnection
{
    class LinkWebsocketManager
    {
        Action<int> _stopMethod;
        bool signCheck = true;
        public LinkWebsocketManager()
        {

        }

        public LinkWebsocketManager(Action<int> stopMethod)
        {
            _stopMethod = stopMethod;
        }

        public void Start()
        {
            try
            {
                signCheck = true;
                LogManager.Log(String.Format("Start mod check ... ({0})", signCheck), LogManager.LogLevel.Critical);

                // Stays true when the module list is empty, so with no entries the check passes
                // and the service starts.
                bool modCheckResult = true;
                if (signCheck)
                {
                    foreach (ModuleList.ModuleInfo moduleInfo in ModuleList.moduleCheckList)
                    {
                        string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), moduleInfo.Name);
                        // A missing file counts as a failure just like a bad signature, and the
                        // loop does not stop early, so the result for every entry is logged.
                        if (File.Exists(path))
                        {
                            if (!ModuleChecker.IsTrusted(path))
                            {
                                LogManager.Log("check failed: " + path, LogManager.LogLevel.Critical);
                                modCheckResult = false;
                            }
                            else
                            {
                                LogManager.Log("check success: " + path, LogManager.LogLevel.Critical);
                            }
                        }
                        else
                        {
                            LogManager.Log("doesn't exist: " + path, LogManager.LogLevel.Critical);
                            modCheckResult = false;
                        }
                    }
                }

                if (modCheckResult)
                {
                    LogManager.Log("Try to start LinkCloudConnection", LogManager.LogLevel.Critical);
                    CommandManager.Instance?.Start();
                }
                else
                {
                    LogManager.Log("Not pass modules check", LogManager.LogLevel.Critical);
                    Program.Stop(1);
                }
            }
            catch (Exception e)
            {
                LogManager.Log("Fatal exception occured: " + e.Message, LogManager.LogLevel.Exception);
                // Rethrown after logging so the caller sees start failures; Stop, by contrast,
                // logs its exceptions and does not rethrow them.
                throw;
            }
        }

        public void Stop()
        {
            try
            {
                LogManager.Log("Try to stop LinkCloudConnection", LogManager.LogLevel.Critical);
                CommandManager.Instance?.Stop();
            }
            catch (Exception e)
            {
                LogManager.Log("Fatal exception occured: " + e.Message, LogManager.LogLevel.Exception);
            }
            finally
            {
                // Forces a collection and then waits for pending finalizers, so objects dropped
                // during the stop are finalized before Stop returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
