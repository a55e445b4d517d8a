/*
 * Declares the modules that LinkWebsocketManager.Start checks; each Name is joined to the running
 * assembly's directory. The list is empty, so that check passes with nothing to verify.
 */
namespace WebsocketConnection.Utils
{
    public class ModuleList
    {
        public enum ModType
        {
            Uknown = 0,
            Unmanaged = 1,
            Managed = 2,
            Managed_EXT = 3,
        }

        public class ModuleInfo
        {
            public ModuleInfo(string name, ModType type)
            {
                Name = name;
                Type = type;
            }

            public string Name;
            public ModType Type;
        }

        public static readonly ModuleInfo[] moduleCheckList =
        {
        };
    }
}
