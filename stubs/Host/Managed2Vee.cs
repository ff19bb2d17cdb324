// SKELETON, replaced by the values issue.
namespace Agilent.Vee.Vee2NetInterop
{
    public class Managed2Vee
    {
        public void ShowHelp(string helpTopic) { }
        public void ShowHelp(System.IntPtr hwnd, string assemblyName, string memberType, string nspace, string className, string name) { }
        public void CallVeeUserFunction(System.IntPtr[] args, System.IntPtr idNPort, string eventName, System.IntPtr retVal, int[] isByRefs) { }
    }
}
