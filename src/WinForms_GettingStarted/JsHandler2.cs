/*
 * Holds a Form2 and forwards each SendEnableMusic call straight to its form2PlayMusicCallback,
 * returning an empty string.
 */
using Newtonsoft.Json;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using System.Media;
using System.Web;
using System.Runtime.Remoting.Messaging;

namespace WinForms_GettingStarted
{
    public class JsHandler2
    {
        public Form2 form2;
        public JsHandler2(Form2 initform2)
        {
            form2 = initform2;
        }
        /// <summary>
        /// The callback runs on the calling thread, and the returned string carries no data.
        /// </summary>
        public string SendEnableMusic()
        {
            form2.form2PlayMusicCallback();
            return "";
        }
    }
}
