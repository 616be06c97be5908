/*
 * Holds a ChromiumWebBrowser and offers two recovery actions: reload the stored LastMainUrl, or
 * start a new copy of this executable and exit.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Diagnostics;
using System.Windows.Forms;

public class BoundObject
{
    private readonly ChromiumWebBrowser _browser;
    public string LastMainUrl { get; set; } // Retry 時重新載入的主 URL
    public string LastIFrameUrl { get; set; }

    public BoundObject(ChromiumWebBrowser browser)
    {
        _browser = browser;
    }

    public void Retry(string url)
    {
        // 只重新載入主 URL；LastMainUrl 為空時不載入，避免 browser.Load(null)
        if (string.IsNullOrEmpty(LastMainUrl)) return;
        _browser.Load(LastMainUrl);
    }

    public void RestartApp()
    {
        // 重開整支 app
        Process.Start(Application.ExecutablePath);
        // Exit follows Process.Start, so the new instance is already launched before this process
        // ends.
        Environment.Exit(0);
    }
}
