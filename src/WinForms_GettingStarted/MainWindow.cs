using AutoUpdaterDotNET;
using CefSharp;
using CefSharp.WinForms;
using CoreAudio;
using Newtonsoft.Json;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using WinForms_GettingStarted.Services;
using static System.Net.WebRequestMethods;
using File = System.IO.File;
using MessageBox = System.Windows.Forms.MessageBox;
using Encoding = System.Text.Encoding;
using Timer = System.Windows.Forms.Timer;
using DateTime = System.DateTime;
using WebClient = System.Net.WebClient;
using Cookie = System.Net.Cookie;
using HttpCookie = System.Web.HttpCookie;

namespace WinForms_GettingStarted
{
}
