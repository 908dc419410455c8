/*
 * Declares four cdecl entry points in Native.dll. Each takes a caller-allocated StringBuilder
 * buffer together with its length and returns a string, and CharSet.None marshals the strings as
 * ANSI.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace FaceRecognitionService
{
    internal class Native
    {
        /// <summary>
        /// PreserveSig = true means the native return value becomes the string result directly,
        /// with no HRESULT translation.
        /// </summary>
        [DllImport("Native.dll", EntryPoint = "NativeFunctionOne", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, PreserveSig = true)]
        public static extern string NativeFunctionOne(StringBuilder managedString, int managedStringLength);

        [DllImport("Native.dll", EntryPoint = "NativeFunctionTwo", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, PreserveSig = true)]
        public static extern string NativeFunctionTwo(StringBuilder managedString, int managedStringLength);

        [DllImport("Native.dll", EntryPoint = "NativeFunctionThree", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, PreserveSig = true)]
        public static extern string NativeFunctionThree(StringBuilder managedString, int managedStringLength);

        [DllImport("Native.dll", EntryPoint = "NativeFunctionFour", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.None, PreserveSig = true)]
        public static extern string NativeFunctionFour(StringBuilder managedString, int managedStringLength);
    }
}
