/*
 * Exposes one cdecl entry point of a native library, whose strings cross the boundary as BSTRs and
 * whose cmd argument presumably takes the DisposableBindCommand values 0 to 3 as ints.
 */
using System.Runtime.InteropServices;

namespace WebsocketConnection
{
    internal class DLLMethodManager
    {
        public enum DisposableBindCommand
        {
            Command_None,
            DisposableBind,
            GetStunServer,
            Signalinginfo
        }

        [DllImport("BriveriaLinkCloudApi.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.BStr)]
        public static extern string BRIVERIADisposableBindCMD(int cmd, [MarshalAs(UnmanagedType.BStr)] string requset);
    }
}
