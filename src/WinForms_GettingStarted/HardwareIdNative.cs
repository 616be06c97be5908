/*
 * Wraps two functions of a native library through P/Invoke, each of which writes a text result
 * into a buffer the caller supplies. Both public methods allocate a StringBuilder of fixed
 * capacity, let the native call fill it, and return its contents. ComputeHwid also requires a
 * non-empty nonce and throws ArgumentException before native code is reached. A missing DLL, or
 * one built for the wrong architecture, surfaces as an exception on the first call.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WinForms_GettingStarted
{
    internal static class HardwareIdNative
    {
        private const string DllName = "HardwareIdNative.dll";
        private const int HexBufferSize = 65;

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "GetMachineFingerprint")]
        private static extern void GetMachineFingerprintInternal(StringBuilder output);

        [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "ComputeHwid")]
        private static extern void ComputeHwidInternal(string nonce, StringBuilder output);

        public static string GetMachineFingerprint()
        {
            var buffer = new StringBuilder(HexBufferSize);
            GetMachineFingerprintInternal(buffer);
            return buffer.ToString();
        }

        public static string ComputeHwid(string nonce)
        {
            if (string.IsNullOrEmpty(nonce))
            {
                throw new ArgumentException("nonce 不可為空", nameof(nonce));
            }
            var buffer = new StringBuilder(HexBufferSize);
            ComputeHwidInternal(nonce, buffer);
            return buffer.ToString();
        }
    }
}
