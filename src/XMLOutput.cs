/*
 * Read-only viewer for one declaration, fed either by a JupiterFeeder or a JPKSupport through the
 * matching constructor. Setting the Feeder or Support property picks the text to show from the
 * last action (formatted XML, the UPO or the encrypted content), sets the title and writes a
 * summary of the last sending. When that sending has UPO status 200, the UPO is transformed with
 * an XSLT file into a temporary HTML page shown in the embedded browser, and printing is enabled.
 * Both constructors call InitializeComponent before setting the property, since the setter writes
 * into the controls it creates.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography.Xml;
using Microsoft.Xades;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.IO;



namespace Paka
{
	class XMLOutput : System.Windows.Forms.Form
	{
		private System.Windows.Forms.TextBox textBoxSummary;
		/// <summary>
		/// Wymagana zmienna projektanta.
		/// </summary>
		private System.ComponentModel.Container components;

		private Panel panel1;
		private JupiterFeeder feeder;
		/// <summary>
		/// Carries DialogResult OK, so clicking it closes the form when it is shown as a dialog.
		/// </summary>
		private Button btnAkcja;
		private Button btnPrint;
		internal JupiterFeeder Feeder
		{
			get{ return feeder;}
			set
			{
				feeder= value;
				string txt = "";
				// Utworzona shows the plain declaration and PobraneUPO the UPO, both indented by
				// FormatXml; every other action shows DaneDoWysylki as stored, without formatting.
				switch(feeder.Ostatnia_akcja)
				{
					case Action.Utworzona:
						textBoxOutput.Text = FormatXml(feeder.Dane);
						txt = " - zawartość XML";
						break;
					case Action.PobraneUPO:
						textBoxOutput.Text = FormatXml(feeder.Upo);
						txt = " - UPO";
						break;
					default:
						textBoxOutput.Text = feeder.DaneDoWysylki;
						txt = " - dokument zaszyfrowany";
						break;
				} 
				this.Text = "e-Deklaracja " + feeder.nazwa + txt;
				string summary = "Deklaracja: " + feeder.nazwa;
				summary+= "\r\nData utworzenia: " + feeder.data_utworzenia;
				if(feeder.Ostatnia_wysylka != null)
				{
					summary += "\r\nWysyłka ";
					// Draft mode labels the sending ROBOCZA; every other sending is labelled
					// TESTOWA.
					if(feeder.Ostatnia_wysylka.tryb_roboczy) summary += "(ROBOCZA)"; else summary += "(TESTOWA)";
					summary += ":\r\n    Data: " + feeder.Ostatnia_wysylka.DateFromUpo;
					summary += "\r\n    Nr referencyjny: " + feeder.Ostatnia_wysylka.numer_referencyjny;
					// The UPO status is shown only when both its number and description exist;
					// otherwise the general pair is shown, with nulls printed as empty text.
					if(feeder.Ostatnia_wysylka.status_upo_nr != null && feeder.Ostatnia_wysylka.status_upo_opis != null)
						summary += "\r\n    Status: " + feeder.Ostatnia_wysylka.status_upo_nr + " " + feeder.Ostatnia_wysylka.status_upo_opis;
					else
						summary += "\r\n    Status: " + feeder.Ostatnia_wysylka.status_nr + " " + feeder.Ostatnia_wysylka.status_opis;
					// Trim lets padded values such as " 200" count; only status 200 renders the
					// UPO and shows the print button.
					if (feeder.Ostatnia_wysylka.status_upo_nr != null && feeder.Ostatnia_wysylka.status_upo_nr.Trim() == "200")
					{
						this.btnPrint.Visible = true;
						FillBrowserWindow(feeder.Ostatnia_wysylka.Upo);
					}
				}
				this.textBoxSummary.Text = summary;
			}
		}
		/// <summary>
		/// Konstruktor klasy.
		/// </summary>
		public XMLOutput(JupiterFeeder feeder)
		{
			InitializeComponent();
			this.Feeder = feeder;
			this.Icon = Paka.IAppType.GetAppType().GetIcon();
		}

		internal JPKSupport Support
		{
			get
			{
				return this.support;
			}

			set
			{
				this.support = value;
				string txt = "";
				// Unlike the feeder case, Zweryfikowana also shows the XML, and the default case
				// shows the encrypted bytes as Base64.
				switch (support.Ostatnia_akcja)
				{
					case Action.Utworzona:
						this.textBoxOutput.Text = FormatXml(support.JPK_content_txt);
						txt = " - zawartość XML";
						break;
					case Action.Zweryfikowana:
						this.textBoxOutput.Text = FormatXml(support.JPK_content_txt);
						txt = " - zawartość XML";
						break;
					case Action.PobraneUPO:
						this.textBoxOutput.Text = FormatXml(support.Upo);
						txt = " - UPO";
						break;
					default:
						this.textBoxOutput.Text = System.Convert.ToBase64String(support.EncryptedJPKContentBytes);
						txt = " - dokument zaszyfrowany";
						break;
				}
				this.Text = support.kod_formularza + txt;
				string summary = "Dokument: " + support.kod_formularza;
				summary += "\r\nData utworzenia: " + support.data_wytworzenia;
				if (support.Ostatnia_wysylka != null)
				{
					summary += "\r\nWysyłka ";
					if (support.Ostatnia_wysylka.tryb_roboczy) summary += "(ROBOCZA)"; else summary += "(TESTOWA)";
					summary += ":\r\n    Data: " + support.Ostatnia_wysylka.DateFromUpo;
					summary += "\r\n    Nr referencyjny: " + support.Ostatnia_wysylka.numer_referencyjny;
					if (support.Ostatnia_wysylka.status_upo_nr != null && support.Ostatnia_wysylka.status_upo_opis != null)
						summary += "\r\n    Status: " + support.Ostatnia_wysylka.status_upo_nr + " " + support.Ostatnia_wysylka.status_upo_opis;
					else
						summary += "\r\n    Status: " + support.Ostatnia_wysylka.status_nr + " " + support.Ostatnia_wysylka.status_opis;
					if (support.Ostatnia_wysylka.status_upo_nr != null && support.Ostatnia_wysylka.status_upo_nr.Trim() == "200")
					{
						this.btnPrint.Visible = true;
						FillBrowserWindow(support.Ostatnia_wysylka.Upo);
					}
				}
				this.textBoxSummary.Text = summary;
			}
		}

		/// <summary>
		/// Konstruktor klasy.
		/// </summary>
		public XMLOutput(JPKSupport support)
		{
			//
			// Wymagane dla obsługi projektanta formularzy systemu Windows.
			//
			InitializeComponent();
	
			this.Support = support;
			this.Icon = Paka.IAppType.GetAppType().GetIcon();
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
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(XMLOutput));
			this.textBoxSummary = new System.Windows.Forms.TextBox();
			this.panel1 = new System.Windows.Forms.Panel();
			this.btnPrint = new System.Windows.Forms.Button();
			this.btnAkcja = new System.Windows.Forms.Button();
			this.panel2 = new System.Windows.Forms.Panel();
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.textBoxOutput = new System.Windows.Forms.TextBox();
			this.panel1.SuspendLayout();
			this.panel2.SuspendLayout();
			this.SuspendLayout();
			// 
			// textBoxSummary
			// 
			this.textBoxSummary.BackColor = System.Drawing.SystemColors.ControlLightLight;
			this.textBoxSummary.Dock = System.Windows.Forms.DockStyle.Top;
			this.textBoxSummary.Location = new System.Drawing.Point(0, 0);
			this.textBoxSummary.Multiline = true;
			this.textBoxSummary.Name = "textBoxSummary";
			this.textBoxSummary.ReadOnly = true;
			this.textBoxSummary.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxSummary.Size = new System.Drawing.Size(704, 103);
			this.textBoxSummary.TabIndex = 0;
			this.textBoxSummary.TabStop = false;
			// 
			// panel1
			// 
			this.panel1.BackColor = System.Drawing.SystemColors.Control;
			this.panel1.Controls.Add(this.btnPrint);
			this.panel1.Controls.Add(this.btnAkcja);
			this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel1.Location = new System.Drawing.Point(0, 432);
			this.panel1.Name = "panel1";
			this.panel1.Size = new System.Drawing.Size(704, 41);
			this.panel1.TabIndex = 2;
			// 
			// btnPrint
			// 
			this.btnPrint.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.btnPrint.Location = new System.Drawing.Point(8, 8);
			this.btnPrint.Name = "btnPrint";
			this.btnPrint.Size = new System.Drawing.Size(75, 25);
			this.btnPrint.TabIndex = 5;
			this.btnPrint.Text = "Drukuj";
			this.btnPrint.Visible = false;
			this.btnPrint.Click += new System.EventHandler(this.btnPrint_Click_1);
			// 
			// btnAkcja
			// 
			this.btnAkcja.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnAkcja.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnAkcja.Location = new System.Drawing.Point(621, 8);
			this.btnAkcja.Name = "btnAkcja";
			this.btnAkcja.Size = new System.Drawing.Size(75, 25);
			this.btnAkcja.TabIndex = 4;
			this.btnAkcja.Text = "Zamknij";
			// 
			// panel2
			// 
			this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			this.panel2.Controls.Add(this.webBrowser1);
			this.panel2.Controls.Add(this.textBoxOutput);
			this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
			this.panel2.Location = new System.Drawing.Point(0, 103);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(704, 329);
			this.panel2.TabIndex = 4;
			// 
			// webBrowser1
			// 
			this.webBrowser1.Dock = System.Windows.Forms.DockStyle.Fill;
			this.webBrowser1.Location = new System.Drawing.Point(0, 0);
			this.webBrowser1.MinimumSize = new System.Drawing.Size(20, 20);
			this.webBrowser1.Name = "webBrowser1";
			this.webBrowser1.Size = new System.Drawing.Size(700, 325);
			this.webBrowser1.TabIndex = 4;
			this.webBrowser1.Visible = false;
			// 
			// textBoxOutput
			// 
			this.textBoxOutput.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.textBoxOutput.Dock = System.Windows.Forms.DockStyle.Fill;
			this.textBoxOutput.Location = new System.Drawing.Point(0, 0);
			this.textBoxOutput.Multiline = true;
			this.textBoxOutput.Name = "textBoxOutput";
			this.textBoxOutput.ReadOnly = true;
			this.textBoxOutput.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textBoxOutput.Size = new System.Drawing.Size(700, 325);
			this.textBoxOutput.TabIndex = 2;
			this.textBoxOutput.TabStop = false;
			// 
			// XMLOutput
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(704, 473);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.textBoxSummary);
			this.Controls.Add(this.panel1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(320, 280);
			this.Name = "XMLOutput";
			this.panel1.ResumeLayout(false);
			this.panel2.ResumeLayout(false);
			this.panel2.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion


		/// <summary>
		/// Script dla formatowania i wyświetlania dokumentu UPO. 
		/// </summary>
		private void FillBrowserWindow(string upo_source)
		{
			this.webBrowser1.Visible = true;
			this.panel1.Visible = true;
			// GetTempFileName creates an empty .tmp file; the HTML goes to the same name ending in
			// .html instead, a separate file the writer creates, e.g. tmpA1.tmp becomes
			// tmpA1.html.
			string tempFile = Path.GetTempFileName().Replace(".tmp", ".html");
			StreamWriter sw = new StreamWriter(tempFile);

			XmlTextReader xtrUPO = new XmlTextReader(new StringReader(upo_source));
			// With no resolver, the reader does not fetch external resources such as a DTD named
			// in the UPO.
			xtrUPO.XmlResolver = null;
			XslCompiledTransform xt = new XslCompiledTransform();
			XmlUrlResolver resolver = new XmlUrlResolver();
			// The stylesheet is looked up next to the executable; a missing or invalid file ends
			// in the catch below, which shows this full path.
			string xslt = Application.StartupPath + System.IO.Path.DirectorySeparatorChar + "UPO(6).xsl";
			try
			{
				// XsltSettings(true, false) allows the document() function and forbids embedded
				// script; the URL resolver lets the stylesheet load the files it references.
				xt.Load(xslt, new XsltSettings(true, false), resolver);
				xt.Transform(xtrUPO, null, sw);
				// The writer is closed before Navigate so the whole page is on disk when the
				// browser reads it.
				sw.Close();
				this.webBrowser1.Navigate(tempFile);
			}
			catch (System.Exception)
			{
				// The writer is closed on failure too; the browser was already made visible above
				// and stays visible.
				sw.Close();
				MessageBox.Show("Błąd przetwarzania/brak pliku: " + xslt, "Błąd");
			}
		}

		///<summary>
		/// Formatuje podany ciąg XML.
		///</summary>
		///<param name="sUnformattedXml">ciąg nieidentowany</param>
		///<returns>ciąg identowany</returns>
		public static string FormatXml(string sUnformattedXml)
		{
			//load unformatted xml into a dom
			XmlDocument xd = new XmlDocument();
			xd.XmlResolver = null;
			try
			{
				// Any parse or write error, including a null input failing at Trim, returns the
				// input unchanged, so null gives null and non-XML text comes back as is.
				xd.LoadXml(sUnformattedXml.Trim());
		
				//will hold formatted xml
				StringBuilder sb = new StringBuilder();

				//pumps the formatted xml into the StringBuilder above
				StringWriter sw = new StringWriter(sb);
						
					//do the actual formatting            
				XmlTextWriter xtw = null;
				try
				{
					// Indented output puts each element on its own line, e.g. <a><b/></a> becomes
					// three lines; closing the writer flushes everything into sb before it is
					// read.
					xtw = new XmlTextWriter(sw);
					xtw.Formatting = System.Xml.Formatting.Indented;
					xd.WriteTo(xtw);
				}
				finally
				{
					if (xtw != null)
						xtw.Close();
				}
				return sb.ToString();
			}
			catch(Exception)
			{
				return sUnformattedXml;
			}

		}

		private void button1_Click(object sender, System.EventArgs e)
		{
			webBrowser1.ShowPrintDialog();
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
		}

		private void btnPrint_Click_1(object sender, System.EventArgs e)
		{
			// Prints the page currently in webBrowser1, which is the rendered UPO once
			// FillBrowserWindow has run.
			webBrowser1.ShowPrintDialog();
		}
		private JPKSupport support;

		private System.Windows.Forms.WebBrowser webBrowser1;
		private System.Windows.Forms.TextBox textBoxOutput;
        private Panel panel2;

	}
}
