using System;

namespace WinForms_GettingStarted
{
    /// <summary>
    /// Result of the QR code or keypad step of a payment form.
    /// </summary>
    class KeypadResult
    {
        public bool Success { get; set; }
        public string Type { get; set; }        // "QRCode" or "Keypad"
        public string EnteredPass { get; set; }  // only for Keypad
    }
}
