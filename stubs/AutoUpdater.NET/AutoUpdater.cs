// Stand-in for the AutoUpdater.NET library, with the one call Program.ManualCheckUpdate makes:
// AutoUpdater.Start(url) reads the update XML (<item><version/><url/></item>), compares its version
// with the running program's, says so when there is no newer one, asks before updating when there
// is, then downloads the file and starts it.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Start(string appCast)
        {
            try
            {
                using (var web = new WebClient())
                {
                    XElement item = XDocument.Parse(web.DownloadString(appCast)).Root;
                    Version latest = new Version(item.Element("version").Value);
                    // The program that called; a host such as a test runner has no entry assembly.
                    Version installed = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName().Version;
                    Console.WriteLine($"[AutoUpdater] installed {installed}, latest {latest}");
                    if (latest <= installed)
                    {
                        MessageBox.Show("You are using the latest version of the application.", "No update available");
                        return;
                    }
                    if (MessageBox.Show($"Version {latest} is available. You are using version {installed}. Do you want to update now?",
                        "Update available", MessageBoxButtons.YesNo) != DialogResult.Yes)
                    {
                        return;
                    }
                    Uri download = new Uri(new Uri(appCast), item.Element("url").Value);
                    string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(download.LocalPath));
                    web.DownloadFile(download, file);
                    Console.WriteLine($"[AutoUpdater] downloaded {file}, starting it");
                    Process.Start(file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AutoUpdater] " + ex.Message);
                MessageBox.Show(ex.Message, "Update check failed");
            }
        }
    }
}
