/*
 * Modal dialog that shows the given XML read-only, takes an ePUAP login and password, and posts
 * them with the document to the signing service. The service address comes from
 * Services.Ustawienie, with a built-in default. On success the service's reply is kept in
 * podpisane_metadane and the dialog closes with OK. On any error a message box is shown and the
 * dialog stays open for another try. Cancel closes it and leaves the field null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace Paka
{
	/// <summary>
	/// Okno podpisu dokumentu inicjującego JPK Profilem Zaufanym ePUAP: login i hasło użytkownika
	/// są wysyłane razem z dokumentem do usługi podpisu (adres z ustawienia epuap_url).
	/// </summary>
	class EpuapDlg : Form
	{
		/// <summary>
		/// Podpisany dokument zwrócony przez ePUAP; ustawiony po zamknięciu z wynikiem OK.
		/// </summary>
		public string podpisane_metadane;

		/// <summary>
		/// Kept for Podpisz, which serializes it again at send time. Changes made to it after
		/// construction are sent but not shown in txtDokument.
		/// </summary>
		private XmlDocument dokument;
		private TextBox txtDokument;
		private TextBox txtLogin;
		private TextBox txtHaslo;
		private Button btnPodpisz;
		private Button btnAnuluj;

		public EpuapDlg(XmlDocument dokument)
		{
			this.dokument = dokument;
			txtDokument = new TextBox() { Name = "txtDokument", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Location = new Point(8, 8), Size = new Size(464, 220), Text = dokument.OuterXml };
			Label lblLogin = new Label() { Text = "Login ePUAP:", Location = new Point(8, 240), AutoSize = true };
			txtLogin = new TextBox() { Name = "txtLogin", Location = new Point(120, 236), Size = new Size(200, 20) };
			Label lblHaslo = new Label() { Text = "Hasło:", Location = new Point(8, 266), AutoSize = true };
			txtHaslo = new TextBox() { Name = "txtHaslo", Location = new Point(120, 262), Size = new Size(200, 20), UseSystemPasswordChar = true };
			btnPodpisz = new Button() { Name = "btnPodpisz", Text = "Podpisz", Location = new Point(316, 296), Size = new Size(75, 24) };
			// Closes the form through DialogResult alone, with no handler, so podpisane_metadane
			// stays unset.
			btnAnuluj = new Button() { Name = "btnAnuluj", Text = "Anuluj", Location = new Point(397, 296), Size = new Size(75, 24), DialogResult = DialogResult.Cancel };
			btnPodpisz.Click += new EventHandler(btnPodpisz_Click);
			Controls.AddRange(new Control[] { txtDokument, lblLogin, txtLogin, lblHaslo, txtHaslo, btnPodpisz, btnAnuluj });
			// Enter in any field runs the same signing path as clicking Podpisz.
			AcceptButton = btnPodpisz;
			CancelButton = btnAnuluj;
			ClientSize = new Size(480, 328);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterParent;
			Name = "EpuapDlg";
			Text = "Podpis Profilem Zaufanym ePUAP";
			Icon = IAppType.GetAppType().GetIcon();
		}

		private void btnPodpisz_Click(object sender, EventArgs e)
		{
			string podpisany;
			try
			{
				// Any exception, including the service's refusal text raised by Podpisz, lands in
				// the catch below.
				podpisany = Podpisz(txtLogin.Text, txtHaslo.Text);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Błąd podpisu Profilem Zaufanym: " + ex.Message, "Profil Zaufany ePUAP");
				return;
			}
			// Set before DialogResult so the caller can read it as soon as ShowDialog returns OK.
			podpisane_metadane = podpisany;
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// Wysyła login, hasło i dokument do usługi podpisu; zwraca podpisany dokument albo
		/// zgłasza wyjątek z komunikatem odmowy.
		/// </summary>
		private string Podpisz(string login, string haslo)
		{
			// The document is sent as UTF-8 bytes in Base64. It is then URL-escaped because Base64
			// uses '+', '/' and '=', which would otherwise be misread in a form body.
			string tresc = "login=" + Uri.EscapeDataString(login) + "&haslo=" + Uri.EscapeDataString(haslo) +
				"&dokument=" + Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(dokument.OuterXml)));
			byte[] bajty = Encoding.UTF8.GetBytes(tresc);
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Services.Ustawienie("epuap_url", "https://epuap.gov.pl/pz-services/tpSigning"));
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			// This is the byte count of the UTF-8 body, not its character count, and it must be
			// set before GetRequestStream is called.
			req.ContentLength = bajty.Length;
			using (Stream s = req.GetRequestStream())
				s.Write(bajty, 0, bajty.Length);
			try
			{
				using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
				using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
					return reader.ReadToEnd();
			}
			catch (WebException ex)
			{
				// With no HTTP response, such as a connection failure or timeout, the original
				// WebException is rethrown. Otherwise the error response body becomes the message
				// shown to the user.
				if (ex.Response == null)
					throw;
				using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
					throw new Exception(reader.ReadToEnd());
			}
		}
	}
}
