/*
 * Holds a Form1 and a Form2 reference together so that both windows can be passed around as one
 * object.
 */
using System.Timers;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using WinForms_GettingStarted.Util;

namespace WinForms_GettingStarted
{
    public class FormObj
    {
        public Form1 form1;
        public Form2 form2;

        public FormObj(Form1 initform1, Form2 initform2)
        {
            form1 = initform1;
            form2 = initform2;
        }
    }
}
