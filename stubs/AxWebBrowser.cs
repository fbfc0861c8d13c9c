// Stand-in for AxSHDocVw.AxWebBrowser, the Internet Explorer ActiveX control that PomocFrm hosts
// (there is no COM here): only the members PomocFrm uses. Navigate raises BeforeNavigate2 and,
// unless the handler cancels it, shows the page's text with the markup stripped and raises
// DocumentComplete.
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace AxSHDocVw
{
    public delegate void DWebBrowserEvents2_BeforeNavigate2EventHandler(object sender, DWebBrowserEvents2_BeforeNavigate2Event e);
    public delegate void DWebBrowserEvents2_DocumentCompleteEventHandler(object sender, DWebBrowserEvents2_DocumentCompleteEvent e);

    public class DWebBrowserEvents2_BeforeNavigate2Event
    {
        public object pDisp, uRL, flags, targetFrameName, postData, headers;
        public bool cancel;

        public DWebBrowserEvents2_BeforeNavigate2Event(object pDisp, object uRL, object flags, object targetFrameName, object postData, object headers, bool cancel)
        {
            this.pDisp = pDisp; this.uRL = uRL; this.flags = flags; this.targetFrameName = targetFrameName;
            this.postData = postData; this.headers = headers; this.cancel = cancel;
        }
    }

    public class DWebBrowserEvents2_DocumentCompleteEvent
    {
        public object pDisp, uRL;

        public DWebBrowserEvents2_DocumentCompleteEvent(object pDisp, object uRL)
        {
            this.pDisp = pDisp; this.uRL = uRL;
        }
    }

    public class AxWebBrowser : TextBox, ISupportInitialize
    {
        public event DWebBrowserEvents2_BeforeNavigate2EventHandler BeforeNavigate2;
        public event DWebBrowserEvents2_DocumentCompleteEventHandler DocumentComplete;

        /// <summary>
        /// Only stored here; on AxHost it carries the control's persisted ActiveX state.
        /// </summary>
        public AxHost.State OcxState { get; set; }
        /// <summary>
        /// Stored but has no effect here; in the browser control it suppresses dialog boxes such as
        /// script error messages.
        /// </summary>
        public bool Silent { get; set; }
        public string LocationURL { get; private set; }

        public AxWebBrowser()
        {
            Multiline = true;
            ReadOnly = true;
            ScrollBars = ScrollBars.Vertical;
        }

        /// <summary>
        /// Empty here; AxHost uses BeginInit and EndInit around designer initialization of the
        /// ActiveX control.
        /// </summary>
        public void BeginInit() { }
        public void EndInit() { }

        public void Navigate(string URL, ref object flags, ref object targetFrameName, ref object postData, ref object headers)
        {
            DWebBrowserEvents2_BeforeNavigate2Event before = new DWebBrowserEvents2_BeforeNavigate2Event(this, URL, flags, targetFrameName, postData, headers, false);
            if (BeforeNavigate2 != null)
                BeforeNavigate2(this, before);
            if (before.cancel)
                return;
            string html;
            try
            {
                Uri uri;
                string path = Uri.TryCreate(URL, UriKind.Absolute, out uri) && uri.IsFile ? uri.LocalPath : URL;
                if (File.Exists(path))
                    html = File.ReadAllText(path);
                else
                    using (WebClient client = new WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        html = client.DownloadString(URL);
                    }
            }
            catch (Exception ex)
            {
                // A failed load shows the exception text as the page, where the browser control
                // would show its own error page.
                html = ex.Message;
            }
            LocationURL = URL;
            Text = StripMarkup(html);
            if (DocumentComplete != null)
                DocumentComplete(this, new DWebBrowserEvents2_DocumentCompleteEvent(this, URL));
        }

        private static string StripMarkup(string html)
        {
            string text = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<br\s*/?>|</p>|</div>|</h\d>|</li>|</tr>", "\r\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", "");
            text = Regex.Replace(text, @"[ \t]+", " ");
            text = Regex.Replace(text, @"\s*(\r?\n\s*)+", "\r\n");
            return WebUtility.HtmlDecode(text).Trim();
        }
    }
}
