// Stand-in for LumiSoft.Net's Net_Utils (namespace LumiSoft.Net), which no package registry
// serves: only the array comparison that StunLocalInfo calls.
namespace LumiSoft.Net
{
    public static class Net_Utils
    {
        public static bool CompareArray(byte[] array1, byte[] array2)
        {
            if (array1 == null || array2 == null || array1.Length != array2.Length)
                return array1 == array2;
            for (int i = 0; i < array1.Length; i++)
                if (array1[i] != array2[i])
                    return false;
            return true;
        }
    }
}
