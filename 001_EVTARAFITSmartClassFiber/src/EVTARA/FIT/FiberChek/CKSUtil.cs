using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace EVTARA.FIT.FiberChek
{
    public static class CKSUtil
    {
        /*
       Output:
       outData – character pointer of array of key bytes, 
       outLen – length of outData array
       */
        [DllImport("ckscpp.dll", EntryPoint = "GetKey", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        static extern void GetKey(byte[] input, IntPtr in_len, out IntPtr outData, ref Int32 out_Len);

        /// <summary>
        /// Input must not be null, since its length is read before the call. The returned buffer is
        /// released with FreeHGlobal, so the library must allocate it in a way that call can free.
        /// </summary>
        public static byte[] GetValue(byte[] input)
        {
            IntPtr arrCPtr = IntPtr.Zero;
            // Must start initialised because it is passed by ref; the library writes the key
            // length here.
            Int32 len = 0;

            // Call cks library
            GetKey(input, new IntPtr(input.Length), out  arrCPtr, ref len);

            // Marshal back to C#
            byte[] arrCSharp = new byte[len];

            // marshal data from ptr to csharp 
            Marshal.Copy(arrCPtr, arrCSharp, 0, len);

            // free the unmanaged memeory block assigned in dll
            Marshal.FreeHGlobal(arrCPtr);

            // A managed copy, so it stays valid after the native buffer is freed.
            return arrCSharp;
         }
    }
}
