/*
 * Internal enum naming the keypad's three modes: VerifyPassword, SetNewPassword and LocalVerify.
 */
using System.Security.Cryptography;
using System.Windows.Forms;
using WinForms_GettingStarted.Services;

namespace WinForms_GettingStarted
{
    internal enum KeypadMode
    {
        VerifyPassword,
        SetNewPassword,
        LocalVerify
    }
}
