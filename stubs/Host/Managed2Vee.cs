// Stands for the host program's interop object, which the host hands to Vee2Net and which the
// generated event bridges call back into. It only records what it is given, so that an example or
// a test can see it, and writes each call to the console.
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace Agilent.Vee.Vee2NetInterop
{
    /// <summary>
    /// Plain stand-in for the host's interop object.
    /// </summary>
    public class Managed2Vee
    {
        /// <summary>
        /// Every call received, in order; each entry is an object[] holding the member name and
        /// then the arguments as given (for CallVeeUserFunction the argument VARIANTs read into
        /// objects, and their VARIANT type tags).
        /// </summary>
        public ArrayList Calls = new ArrayList();

        /// <summary>Stands for the host showing a help topic.</summary>
        public void ShowHelp(string helpTopic)
        {
            Record(new object[] { "ShowHelp", helpTopic });
        }

        /// <summary>Stands for the host showing help on a .NET member.</summary>
        public void ShowHelp(IntPtr hwnd, string assemblyName, string memberType, string nspace, string className, string name)
        {
            Record(new object[] { "ShowHelp", hwnd, assemblyName, memberType, nspace, className, name });
        }

        /// <summary>
        /// Stands for the host calling a user function for an event: reads each argument VARIANT.
        /// </summary>
        public void CallVeeUserFunction(IntPtr[] args, IntPtr idNPort, string eventName, IntPtr retVal, int[] isByRefs)
        {
            object[] values = new object[args.Length];
            short[] variantTypes = new short[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                variantTypes[i] = Marshal.ReadInt16(args[i]);
                values[i] = Marshal.GetObjectForNativeVariant(args[i]);
            }
            Record(new object[] { "CallVeeUserFunction", eventName, idNPort, values, variantTypes, isByRefs });
        }

        private void Record(object[] call)
        {
            Calls.Add(call);
            string[] texts = new string[call.Length - 1];
            for (int i = 1; i < call.Length; i++)
            {
                Array list = call[i] as Array;
                texts[i - 1] = Convert.ToString(call[i]);
                if (list != null)
                {
                    string[] items = new string[list.Length];
                    for (int j = 0; j < list.Length; j++)
                    {
                        items[j] = Convert.ToString(list.GetValue(j));
                    }
                    texts[i - 1] = "{" + string.Join(", ", items) + "}";
                }
            }
            Console.WriteLine("{0}({1})", call[0], string.Join(", ", texts));
        }
    }
}
