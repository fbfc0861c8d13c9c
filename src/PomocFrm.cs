/*
 * Help window that shows an HTML page in an embedded ActiveX browser and inspects every
 * navigation. A navigation under the return prefix ends the dialog with OK after taking oppKRS and
 * oppNazwa from the last URL segment and the sponsorzy table. Two fixed partner addresses open
 * another PomocFrm with a local page, a fixed close address ends with Cancel, and any other
 * address loads normally. The form stays on top until it has lost focus twice.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace Paka
{
	/// <summary>
	/// Formularz z pomocą kontekstową
	/// </summary>
	partial class PomocFrm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Holds only the most recently opened partner window; opening another replaces the
        /// reference.
        /// </summary>
        private Paka.PomocFrm second;
        private AxSHDocVw.AxWebBrowser axWebBrowser1;
        int cnt =0;
		private System.ComponentModel.Container components;
        private Hashtable sponsorzy = new Hashtable();

		/// <summary>
		/// Results for the caller after an OK dialog result; both stay empty after Cancel.
		/// </summary>
		public string oppKRS="";
		public string oppNazwa="";

		public PomocFrm()
		{
			//
			// Wymagane dla obsługi projektanta formularzy systemu Windows.
			//
			InitializeComponent();
            sponsorzy.Add("207304", "FUNDACJA PRZYKŁADOWA PIERWSZA");
            sponsorzy.Add("120960", "FUNDACJA PRZYKŁADOWA DRUGA");
            this.Icon = IAppType.GetAppType().GetIcon();
		}

		/// <summary>
		/// Wyczyszczenie wszelkich używanych zasobów.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}


		#region Windows Form Designer generated code
		/// <summary>
		/// Metoda wymagana dla obsługi projektanta - nie należy modyfikować
		/// jej zawartości w edytorze kodu.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PomocFrm));
			this.axWebBrowser1 = new AxSHDocVw.AxWebBrowser();
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).BeginInit();
			this.SuspendLayout();
			// 
			// axWebBrowser1
			//
			this.axWebBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.axWebBrowser1.Enabled = true;
			this.axWebBrowser1.Location = new System.Drawing.Point(0, 0);
            this.axWebBrowser1.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axWebBrowser1.OcxState")));
			this.axWebBrowser1.Size = new System.Drawing.Size(520, 349);
			this.axWebBrowser1.TabIndex = 2;
			this.axWebBrowser1.DocumentComplete += new AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEventHandler(this.axWebBrowser1_DocumentComplete_1);
			this.axWebBrowser1.BeforeNavigate2 += new AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2EventHandler(this.axWebBrowser1_BeforeNavigate2);
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(520, 349);
			this.Controls.Add(this.axWebBrowser1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.Name = "PomocFrm";
			this.ShowInTaskbar = false;
			this.Text = "Pomoc";
			this.TopMost = true;
			this.Activated += new EventHandler(PomocFrm_Activated);
			this.Deactivate += new EventHandler(PomocFrm_Deactivate);
			((System.ComponentModel.ISupportInitialize)(this.axWebBrowser1)).EndInit();
			this.ResumeLayout(false);
		}
		#endregion

        /// <summary>
        /// Counts deactivations; TopMost is cleared from the second loss of focus onward, so the
        /// window stays above others only at first.
        /// </summary>
        private void PomocFrm_Deactivate(object sender, System.EventArgs e)
        {
            cnt++;
            if (cnt > 1)
            {
                TopMost = false;
            }
        }

        private void PomocFrm_Activated(object sender, System.EventArgs e)
        {

        }

        private void axWebBrowser1_DocumentComplete_1(object sender, AxSHDocVw.DWebBrowserEvents2_DocumentCompleteEvent e)
        {
            // Silent stops the browser control from showing its own dialogs, such as script
            // errors, for pages loaded afterwards.
            axWebBrowser1.Silent = true;
        }

        private void axWebBrowser1_BeforeNavigate2(object sender, AxSHDocVw.DWebBrowserEvents2_BeforeNavigate2Event e)
        {
            if (e.uRL.ToString().StartsWith("http://return-modal-result.vendor.example/"))
			{
                string url = e.uRL.ToString().Trim();
                // Takes the text after the last slash as the key, e.g. a URL ending in /120960
                // gives the name stored under 120960 and oppKRS 0000120960.
                int i = url.LastIndexOf("/")+1;
                oppKRS = url.Substring(i);
                oppNazwa = (sponsorzy[oppKRS]).ToString();
                oppKRS = "0000" + oppKRS;
				// Cancelling keeps the browser from loading the return address.
				e.cancel = true;
				this.Close();
				this.DialogResult = DialogResult.OK;
			}
			else if (e.uRL.ToString().Equals("http://opp-partner4.vendor.example/"))
			{
                second = new Paka.PomocFrm();
                second.Text = "Rekomendowane Organizacje Pożytku Publicznego";
				second.ShowHtmlPageNew("\\external_pages\\partner2010_4\\index.html");
				second.Show();
				// The new window loads its local page while this navigation is cancelled, so this
				// window keeps its current page.
				e.cancel = true;
			}
            else if (e.uRL.ToString().Equals("http://opp-partner3.vendor.example/"))
			{
                second = new Paka.PomocFrm();
                second.Text = "Rekomendowane Organizacje Pożytku Publicznego";
                second.ShowHtmlPageNew("\\external_pages\\partner2010_3\\index.html");
				second.Show();
				e.cancel = true;
			}
			else if (e.uRL.ToString().Equals("http://close.me.please.pl/"))
			{
				e.cancel = true;
				this.Close();
				this.DialogResult = DialogResult.Cancel;
			}
			else
			{
				e.cancel = false;
			}
        }

	}
}
