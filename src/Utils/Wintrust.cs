/*
 * Managed copies of the native WINTRUST_FILE_INFO and WINTRUST_DATA structures, laid out field by
 * field so that Marshal.StructureToPtr produces the block WinVerifyTrust reads. The WINTRUST_DATA
 * constructor copies a file-info struct into its own unmanaged allocation and stores the pointer.
 * Its Dispose reads that copy back, releases it and frees the allocation. The order and count of
 * fields must not change, because the native side reads each field at a fixed offset.
 */
using System;
using System.Runtime.InteropServices;

namespace WebsocketConnection.Utils
{
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        public UInt32 cbStruct;
        [MarshalAs(UnmanagedType.LPTStr)]
        public String pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(String fileName, Guid subject)
        {
            // The first field holds the marshalled size of the struct.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;
            // An empty GUID leaves pgKnownSubject zero, and Dispose then has nothing to free;
            // ModuleChecker always passes Guid.Empty.
            if (subject != Guid.Empty)
            {
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }
            hFile = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            if (pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(pgKnownSubject);
            }
        }
    }


    internal struct WINTRUST_DATA : IDisposable
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPCientData;
        public UiChoice dwUIChoice;
        public RevocationCheckFlags fdwRevocationChecks;
        public UnionChoice dwUnionChoice;
        public IntPtr pFileInfo;
        public StateAction dwStateAction;
        public IntPtr hWVTStateData;
        IntPtr pwszURLReference;
        public TrustProviderFlags dwProvFlags;
        public UIContext dwUIContext;
        public IntPtr pSignatureSettings;

        public WINTRUST_DATA(WINTRUST_FILE_INFO fileInfo)
        {
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            pPolicyCallbackData = IntPtr.Zero;
            pSIPCientData = IntPtr.Zero;
            dwUIChoice = UiChoice.NoUI;
            dwUnionChoice = UnionChoice.File;
            fdwRevocationChecks = RevocationCheckFlags.None;
            // The file info is copied into unmanaged memory that this struct owns and frees in
            // Dispose; fDeleteOld is false because the new block holds nothing to release yet.
            pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);
            dwStateAction = StateAction.Verify;
            hWVTStateData = IntPtr.Zero;
            pwszURLReference = IntPtr.Zero;
            dwProvFlags = TrustProviderFlags.RecovationCheckChainExcludeRoot | TrustProviderFlags.CacheOnlyUrlRetrieval;
            dwUIContext = UIContext.Execute;
            pSignatureSettings = IntPtr.Zero;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // The unmanaged copy is read back so its own GUID block, if any, is freed.
            // DestroyStructure then releases the marshalled path string, and FreeHGlobal releases
            // the block itself.
            if (dwUnionChoice == UnionChoice.File)
            {
                WINTRUST_FILE_INFO info = new WINTRUST_FILE_INFO();
                info = (WINTRUST_FILE_INFO)Marshal.PtrToStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
                info.Dispose();
                Marshal.DestroyStructure(pFileInfo, typeof(WINTRUST_FILE_INFO));
            }
            Marshal.FreeHGlobal(pFileInfo);
            pFileInfo = IntPtr.Zero;
        }
    }
}
