/*
 * Checks the signatures of files and processes through the native WinVerifyTrust function, and
 * matches signer certificates against a fixed subject text and a list of serial numbers. IsTrusted
 * is the basic test the other methods build on: it marshals a WINTRUST_DATA describing the file
 * into unmanaged memory, then makes a verify call and a close call on that block.
 * ModuleVerification applies the certificate match to a loaded assembly.
 * PipeClientModuleVerification looks up a process by id and requires its name to equal the target
 * constant before checking its image file. A static flag makes the drive-letter rewrite of
 * executablePath run once, on the first process check.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Collections.Generic;

namespace WebsocketConnection.Utils
{
    class ModuleChecker
    {
        const string target = "BriveriaLinkNear";
        /// <summary>
        /// Compared with the exact string that GetSerialNumberString returns, so each entry must
        /// use that same hexadecimal form and letter case.
        /// </summary>
        private static readonly List<string> CaSN_List = new List<string>
        {
            "024FD22ED89C8823D79C2A09A4E6423F"
        };
        /// <summary>
        /// Matched with Contains, so the certificate subject only has to include this text,
        /// trailing comma included, somewhere within it.
        /// </summary>
        private static readonly string CASubject = @"CN=ObroDor Computer Inc.,";

        /// <summary>
        /// Set after the first PipeClientModuleVerification call so that InitExePath runs only once
        /// per process.
        /// </summary>
        static bool isInited = false;
        static List<string> executablePath = new List<string>
        {
            @"C:\Windows\System32\DriverStore\FileRepository\asussci",
            @"C:\Windows\System32\backgroundTaskHost.exe"
        };

        [DllImport("Wintrust.dll", EntryPoint = "WinVerifyTrust")]
        private static extern UInt32 WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        private static uint WinVerifyTrust(string fileName)
        {
            Guid wintrust_action_generic_verify_v2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
            uint result = 0;
            using (WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal))
            using (UnmanagedPointer wvtDataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            using (WINTRUST_DATA wvtData = new WINTRUST_DATA(fileInfo))
            {
                IntPtr pGuid = (IntPtr)guidPtr;
                IntPtr pWVTData = (IntPtr)wvtDataPtr;
                IntPtr pStateData = (IntPtr)(-1);
                // The native function takes raw pointers, so the action GUID and WINTRUST_DATA are
                // copied into the HGlobal blocks that the using statements free after both calls.
                Marshal.StructureToPtr(wintrust_action_generic_verify_v2, pGuid, true);
                Marshal.StructureToPtr(wvtData, pWVTData, true);
                result = WinVerifyTrust(pStateData, pGuid, pWVTData);
                // A second call with StateAction.Close, written into the native copy that holds the
                // state data the verify call allocated, releases it; only the first result is returned.
                Marshal.WriteInt32(pWVTData, (int)Marshal.OffsetOf(typeof(WINTRUST_DATA), nameof(WINTRUST_DATA.dwStateAction)), (int)StateAction.Close);
                WinVerifyTrust(pStateData, pGuid, pWVTData);
            }
            return result;
        }

        public static bool IsTrusted(string fileName)
        {
            // Zero from the verify call means the signature checked out; any other return code
            // counts as untrusted.
            return WinVerifyTrust(fileName) == 0;
        }

        public static bool ModuleVerification(Assembly asm)
        {
            // The first module's signer certificate is checked; for an unsigned module this is
            // null and the check fails.
            var exeCert = asm.GetModules().First().GetSignerCertificate();

            // Requires a valid signature, then both the subject text and a serial number in
            // CaSN_List; an unsigned module yields null and fails.
            if (exeCert != null && IsTrusted(asm.Location) && exeCert.Subject.Contains(CASubject) && CaSN_List.Contains(exeCert.GetSerialNumberString()))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private static void InitExePath()
        {
            string win_path = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string programFile_path = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            // Only the drive letter changes. For example, if Windows is on D:,
            // "C:\Windows\System32\..." becomes "D:\Windows\System32\...". Nothing is rewritten
            // when both folders already start with the C: paths.
            if (!win_path.StartsWith(@"C:\Windows") || !programFile_path.StartsWith(@"C:\Program Files"))
            {
                for (int i = 0; i < executablePath.Count(); i++)
                {
                    if (executablePath[i].StartsWith(@"C:\Windows"))
                        executablePath[i] = win_path[0] + executablePath[i].Substring(1);
                    else if (executablePath[i].StartsWith(@"C:\Program Files"))
                        executablePath[i] = programFile_path[0] + executablePath[i].Substring(1);
                }
            }
        }
        public static bool PipeClientModuleVerification(int pid)
        {
            // A zero id is rejected before any process lookup.
            if (pid == 0)
            {
                return false;
            }

            if (!isInited)
            {
                InitExePath();
                isInited = true;
            }
            // GetProcessById throws ArgumentException when no process has this id; that exception
            // is not caught here and reaches the caller.
            Process process = Process.GetProcessById(pid);
            // The name is compared first, so the signature and certificate checks run only for
            // processes whose name equals the target constant.
            if (process.ProcessName == target && CallerImageVerification(process))
            {
                LogManager.Log("Is valid caller process: " + process.ProcessName, LogManager.LogLevel.Critical);
                return true;
            }
            LogManager.Log("Invalid caller process: " + process.ProcessName, LogManager.LogLevel.Critical);
            return false;
        }

        private static bool CallerImageVerification(Process process)
        {
            try
            {
                // Reading MainModule can throw for processes that cannot be inspected; the catch
                // below turns that, or any later failure, into false.
                string path = process.MainModule.FileName;
                if (!IsTrusted(path))
                {
                    return false;
                }
                // The signer certificate is read from the image file, and the same subject and
                // serial rules as in ModuleVerification apply.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(path);
                return cert != null && cert.Subject.Contains(CASubject) && CaSN_List.Contains(cert.GetSerialNumberString());
            }
            catch (Exception)
            {
                return false;
            }
        }

    }
}
