/*
 * Calls two SOAP services with envelopes built as strings and sent over HttpWebRequest. The GUS
 * BIR lookup is a three-step session: Zaloguj returns a session id, the search sends it in a "sid"
 * header, and Wyloguj closes the session in a finally block. The VAT status check is a single
 * call. Every reply passes through Wyslij and then Koperta, which cuts the envelope out of either
 * a plain or a multipart reply. The public methods catch all exceptions and return the error as
 * text, so callers get a string in every case.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Paka
{
	/// <summary>
	/// Usługi zewnętrzne: dane podmiotu z bazy REGON (GUS BIR 1.1) i status podatnika VAT.
	/// </summary>
	class Services
	{
		const string nsBIR = "http://CIS/BIR/PUBL/2014/07";
		const string nsBIRDane = "http://CIS/BIR/PUBL/2014/07/DataContract";
		const string akcjaBIR = "http://CIS/BIR/PUBL/2014/07/IUslugaBIRzewnPubl/";
		const string nsVAT = "http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01";

		/// <summary>
		/// Read from application settings once per instance, at construction.
		/// </summary>
		string gus_url = Ustawienie("gus_url", "https://wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc");
		/// <summary>
		/// With the default empty key, an empty Zalogujresult leads to the invalid-key message
		/// below.
		/// </summary>
		string gus_klucz = Ustawienie("gus_klucz", "");
		string vat_url = Ustawienie("vat_url", "https://sprawdz-status-vat.mf.gov.pl/");

		internal static string Ustawienie(string klucz, string domyslna)
		{
			string wartosc = ConfigurationManager.AppSettings[klucz];
			// A key that is present but empty falls back to the default, just as a missing key
			// does.
			return String.IsNullOrEmpty(wartosc) ? domyslna : wartosc;
		}

		/// <summary>
		/// Zwraca XML z danymi podmiotu o podanym NIP (root/dane), "" gdy nie znaleziono,
		/// albo opis błędu.
		/// </summary>
		public string GetGUSData(string NIP)
		{
			try
			{
				string sid = WartoscBIR(ZapytanieBIR("Zaloguj", "<ns:Zaloguj><ns:pKluczUzytkownika>" + Escape(gus_klucz) + "</ns:pKluczUzytkownika></ns:Zaloguj>", null), "ZalogujResult");
				if (sid.Length == 0)
					return "Błąd logowania do usługi GUS: nieprawidłowy klucz użytkownika.";
				try
				{
					string dane = WartoscBIR(ZapytanieBIR("DaneSzukajPodmioty", "<ns:DaneSzukajPodmioty><ns:pParametryWyszukiwania><dat:Nip>" + Escape(NIP) + "</dat:Nip></ns:pParametryWyszukiwania></ns:DaneSzukajPodmioty>", sid), "DaneSzukajPodmiotyResult");
					// The search result is XML carried as text. It counts as found only when it
					// has <dane> and no <ErrorCode>, so a reply whose dane holds an ErrorCode
					// gives "".
					return dane.Contains("<dane>") && !dane.Contains("<ErrorCode>") ? dane : "";
				}
				finally
				{
					// Runs even when the search throws. If Wyloguj itself throws, that exception
					// replaces the earlier one and becomes the returned error text.
					ZapytanieBIR("Wyloguj", "<ns:Wyloguj><ns:pIdentyfikatorSesji>" + Escape(sid) + "</ns:pIdentyfikatorSesji></ns:Wyloguj>", sid);
				}
			}
			catch (Exception ex)
			{
				return "Błąd pobierania danych z GUS: " + ex.Message;
			}
		}

		/// <summary>
		/// Zwraca komunikat usługi Ministerstwa o statusie podatnika VAT na dany dzień.
		/// </summary>
		public string GetVATStatus(string NIP, string Data)
		{
			try
			{
				string koperta = "<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:ns=\"" + nsVAT + "\"><soapenv:Header/><soapenv:Body>" +
					"<ns:NIP>" + Escape(NIP) + "</ns:NIP><ns:Data>" + Escape(Data) + "</ns:Data></soapenv:Body></soapenv:Envelope>";
				HttpWebRequest req = (HttpWebRequest)WebRequest.Create(vat_url);
				req.Method = "POST";
				req.ContentType = "text/xml; charset=utf-8";
				// The VAT service uses SOAP 1.1 with a SOAPAction header. BIR uses SOAP 1.2 and
				// puts the action in the Content-Type instead.
				req.Headers.Add("SOAPAction", "\"http://www.mf.gov.pl/uslugiBiznesowe/uslugiDomenowe/AP/WeryfikacjaVAT/2018/03/01/WeryfikacjaVAT/SprawdzNIPNaDzien\"");
				XmlDocument odp = Koperta(Wyslij(req, koperta));
				// local-name() matches the element whatever namespace prefix the reply uses.
				XmlNode komunikat = odp.SelectSingleNode("//*[local-name()='Komunikat']");
				if (komunikat == null)
					return "Błąd sprawdzania statusu VAT: brak komunikatu w odpowiedzi.";
				return komunikat.InnerText;
			}
			catch (Exception ex)
			{
				return "Błąd sprawdzania statusu VAT: " + ex.Message;
			}
		}

		private XmlDocument ZapytanieBIR(string metoda, string tresc, string sid)
		{
			string koperta = "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:ns=\"" + nsBIR + "\" xmlns:dat=\"" + nsBIRDane + "\">" +
				"<soap:Header xmlns:wsa=\"http://www.w3.org/2005/08/addressing\"><wsa:To>" + Escape(gus_url) + "</wsa:To><wsa:Action>" + akcjaBIR + metoda + "</wsa:Action></soap:Header>" +
				"<soap:Body>" + tresc + "</soap:Body></soap:Envelope>";
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(gus_url);
			req.Method = "POST";
			req.ContentType = "application/soap+xml; charset=utf-8; action=\"" + akcjaBIR + metoda + "\"";
			// sid is null only for Zaloguj.
			if (sid != null)
				req.Headers.Add("sid", sid);
			return Koperta(Wyslij(req, koperta));
		}

		private static string Wyslij(HttpWebRequest req, string koperta)
		{
			byte[] bajty = Encoding.UTF8.GetBytes(koperta);
			req.ContentLength = bajty.Length;
			using (Stream s = req.GetRequestStream())
				s.Write(bajty, 0, bajty.Length);
			// An HTTP error status makes GetResponse throw a WebException. The caller's catch then
			// reports its message, not the fault body.
			using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
			using (StreamReader reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				return reader.ReadToEnd();
		}

		/// <summary>
		/// Wyjmuje kopertę SOAP z odpowiedzi zwykłej lub MTOM (multipart z częścią application/xop+xml).
		/// </summary>
		private static XmlDocument Koperta(string odpowiedz)
		{
			// Group 1 captures an optional prefix such as "s:" so the closing tag must match it.
			// Singleline and the greedy .* span from the first opening Envelope to the last
			// closing one, which drops any multipart boundaries around it.
			Match m = Regex.Match(odpowiedz, @"<([\w.-]+:)?Envelope[\s>].*</\1?Envelope>", RegexOptions.Singleline);
			if (!m.Success)
				throw new Exception("nieoczekiwana odpowiedź usługi");
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(m.Value);
			return doc;
		}

		private static string WartoscBIR(XmlDocument odp, string element)
		{
			// A missing element gives "" rather than null, which the Length and Contains checks in
			// the callers rely on.
			XmlNode node = odp.SelectSingleNode("//*[local-name()='" + element + "']");
			return node == null ? "" : node.InnerText.Trim();
		}

		private static string Escape(string s)
		{
			// null becomes "", and the characters & < > " ' are escaped for XML text.
			return System.Security.SecurityElement.Escape(s ?? "");
		}
	}
}
