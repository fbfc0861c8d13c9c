using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Paka
{
	/// <summary>
	/// Wyświetlanie stron pomocy w przeglądarce formularza.
	/// </summary>
	partial class PomocFrm
	{
		/// <summary>
		/// Pokazuje przekazany tekst HTML (treść komunikatu z pliku pomocy).
		/// </summary>
		public void ShowHelp(string html)
		{
			string plik = Path.Combine(Path.GetTempPath(), "pomoc_" + Guid.NewGuid().ToString("N") + ".html");
			File.WriteAllText(plik, "<html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\"></head><body>" + html + "</body></html>", new UTF8Encoding(false));
			Nawiguj(plik);
		}

		/// <summary>
		/// Wczytuje stronę o ścieżce podanej względem katalogu programu.
		/// </summary>
		public void ShowHtmlPageNew(string path)
		{
			Nawiguj(Application.StartupPath + path);
		}

		private void Nawiguj(string url)
		{
			object flags = 0;
			object targetFrameName = null;
			object postData = null;
			object headers = null;
			axWebBrowser1.Navigate(url, ref flags, ref targetFrameName, ref postData, ref headers);
		}
	}
}
