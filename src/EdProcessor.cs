/*
 * Builds tax e-declarations and carries them through the feeder's workflow. Settlement XML from
 * the feeder is turned into declaration XML by XSLT stylesheets from the application's xsl folder,
 * and a correction attachment is added when a reason is given. The result can then be signed
 * through XAdesLibrary (bulk data is zipped first) or given an authorization node, and sent as a
 * SOAP 1.2 request over HTTPS, after which the UPO is fetched by reference number. Each step reads
 * its input from the feeder and hands its result back to it, so the steps chain through the feeder
 * rather than through return values. Failures are shown in a message box and reported as false, an
 * empty string or null.
 */
using System;
using System.Collections;
using System.Runtime;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Windows.Forms;
using System.Net;
using System.IO;
using System.Globalization;
using System.IO.Compression;

using Paka;


namespace Paka
{
	/// <summary>
	/// One instance serves the feeder given to its constructor. Besides that feeder it holds only
	/// the last server status pair and the four service addresses.
	/// </summary>
	public class EdProcessor
	{
		/// <summary>
		/// Static, so it is shared by every instance. UtworzEdeklaracje sets it back to null, and
		/// PodpiszEdeklaracje creates a new XAdesLibrary whenever it finds null, so each new
		/// creation run is signed by a fresh library instance.
		/// </summary>
		internal static XAdesLibrary xlib=null;  // potrzebne odwolanie do DLL w tej klasie; tworzenie w funkcji Podpisz

		/// <summary>
		/// Set once by the constructor and never replaced. Every method reads its input
		/// (DaneElfina, DaneDoWysylki, the reference number) from it and reports results back
		/// through its Utworz, Podpisz, Autoryzuj, Wyslij or PobierzUPO.
		/// </summary>
		private JupiterFeeder feeder;
		/// <summary>
		/// Tryb_roboczy picks the hosts without the "test-" prefix, and IsBulk picks the bulk
		/// service. The bulk addresses name the service itself; the others are hosts that get
		/// "/uslugi/dokumenty" appended.
		/// </summary>
		private string Url
		{
			get
			{
				if (feeder.IsBulk())
				{
					if (feeder.Tryb_roboczy)
						return url_bulk_roboczy;
					else
						return url_bulk_testowy;
				}
				else
				{
					if (feeder.Tryb_roboczy)
						return url_roboczy;
					else
						return url_testowy;
				}
			}
		}

		/// <summary>
		/// Holds the status code from the last server reply, with its description in the next
		/// field. Both are cleared at the start of UtworzEdeklaracje, PodpiszEdeklaracje,
		/// WyslijEdeklaracje and PobierzUPO but filled only by the last two, so after a create or
		/// sign call they are empty.
		/// </summary>
		public string send_status="";
		public string send_status_opis="";

		// adresy serwisow MF
		private string url_bulk_testowy=Services.Ustawienie("url_bulk_testowy", "https://test-ubd.mf.gov.pl/uslugi/dokumenty");
		/// <summary>
		/// Each address comes from Services.Ustawienie by key, with a literal as the second
		/// argument. The bulk literals already end in the service path while the plain ones are
		/// bare hosts, which is why the request code appends the path only in the non-bulk case.
		/// </summary>
		private string url_bulk_roboczy=Services.Ustawienie("url_bulk_roboczy", "https://ubd.mf.gov.pl/uslugi/dokumenty");
		private string url_testowy=Services.Ustawienie("url_testowy", "https://test-bramka.edeklaracje.gov.pl");
		private string url_roboczy=Services.Ustawienie("url_roboczy", "https://bramka.e-deklaracje.mf.gov.pl");

		internal EdProcessor(JupiterFeeder jupFeeder)
		{
			//uchwyt do klasy JupiterFeeder; sluzy do podstawowej komunikacji miedzy Jupiterem a e-dekami Paki
			feeder = jupFeeder;
		}

		/// <summary>
		/// Builds one or more declaration XML documents from the feeder's DaneElfina and stores
		/// each through feeder.Utworz. For the yearly settlement it derives one stylesheet per
		/// declaration found in the data; for any other form it uses feeder.xslt once. Returns
		/// false after a message on any failure, including any exception thrown while parsing or
		/// transforming.
		/// </summary>
		public bool UtworzEdeklaracje()
		{
			send_status="";
			send_status_opis="";
			
			string edekl="";
			string lista="";
			const string komunikat_jeden="We wskazanym rozliczeniu rocznym została znaleziona następująca deklaracja:\n";
			const string komunikat_wiele="We wskazanym rozliczeniu rocznym zostały znalezione następujące deklaracje:\n";
			const string komunikat_jeden_1="Zostanie dla niej wykonana e-deklaracja.";
			const string komunikat_wiele_1="Zostaną dla nich wykonane e-deklaracje.";
			int liczba_deklaracji=0;

            int ii = -1;

            Hashtable ht = new Hashtable();

			// Clearing the shared library here makes the next PodpiszEdeklaracje create a new one
			// for the data made in this run.
			xlib = null;
			try
			{
				string dane_in=feeder.DaneElfina;
                string s;

				// An empty string means the feeder had no settlement data, and the XML is not
				// parsed at all.
				if (dane_in.Length==0)
				{
					MessageBox.Show("Błąd pobierania danych rozliczenia.","Pobieranie danych rozliczenia");
					return false;
				}
				// Sprawdzamy, czy Jupiter przekazal te dane w stanie poprawnym 
				// (gdyby uzytkownik w Jupiterze nie wypelnil do konca rozliczenia - EndButtona - to nie nalezy robic deklaracji)

				string xpath_status="rozl/wizpgqueue/pgref[@name='End']";
				XmlDocument xd = new XmlDocument();
				xd.LoadXml(dane_in);
				// The settlement counts as finished only if the page queue holds a pgref named
				// End; without it no declaration is built.
				XmlNode xNode = xd.SelectSingleNode(xpath_status);
				if (xNode==null)
				{
					MessageBox.Show("Rozliczenie nie zostało dokończone - najpierw wypełnij je/ dojdź do ostatniej planszy.","Rozliczenie");
					xd=null;
					xNode=null;
					return false;
				}

				if ("rozliczenie roczne".Equals(feeder.nazwa))  // na razie dla Rozliczenia rocznego
				{
					XmlDocument xd1=new XmlDocument();  // drugi dokument
					xd1.LoadXml(dane_in);
                    // Each child of rozldecldata stands for one declaration. If rozldecldata is
                    // absent, SelectSingleNode returns null, the ChildNodes access throws, and the
                    // outer catch reports it.
                    XmlNodeList listanodes = xd1.DocumentElement.SelectSingleNode("rozldecldata").ChildNodes;

					for (int i=0; i<listanodes.Count; i++)
					{
						XmlNode xNode1;
						// Only children that carry a var named arkusz_xsl count as declarations;
						// all others are skipped without a message.
						xNode1 = listanodes[i].SelectSingleNode("var[@name='arkusz_xsl']");
						if (xNode1 != null)
						{			
							liczba_deklaracji++;
							// The display key is the stylesheet name up to the first '('. For an
							// arkusz_xsl of 'X(1)' the key is 'X' and the file is 'X(1).xsl'. With
							// no '(' IndexOf gives -1, Substring throws, and the outer catch ends
							// the run.
							ii = xNode1.InnerText.IndexOf("(");
                            s = xNode1.InnerText.Substring(0, ii);
							// IndexOf must be greater than 0, so 'wsp' or 'mal' at the very start
							// of the name attribute does not count. A name such as 'd_wsp' turns
							// the key 'X' into 'X wspólne'.
							if (listanodes[i].Attributes["name"].Value.IndexOf("wsp")>0)
								s = s + " wspólne";	
							if (listanodes[i].Attributes["name"].Value.IndexOf("mal")>0)
								s = s + " małżonka";	

							// Hashtable.Add throws on a duplicate key, so two declarations with
							// the same key and suffix stop the whole run with the exception
							// message.
							ht.Add(s, xNode1.InnerText + ".xsl");
							lista = lista + "\t- " + s +"\n";
						}
					}
					// With zero matching children the method ends here, before any transform or
					// save.
					if (liczba_deklaracji>0)
					{
						MessageBox.Show((liczba_deklaracji>1 ? komunikat_wiele + lista + komunikat_wiele_1 :komunikat_jeden + lista+komunikat_jeden_1), "Generowanie e-deklaracji.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					else
					{
						MessageBox.Show("W pliku rozliczenia rocznego nie znaleziono wystarczających informacji potrzebnych do wygenerowania e-deklaracji.", "Generowanie e-deklaracji.", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);	
						return false;
					}

					// Entries come out in the Hashtable's own order, which need not match the
					// order listed to the user. A failure on one entry returns at once, and the
					// entries already passed to feeder.Utworz stay saved.
					foreach (DictionaryEntry wpis in ht)        // Pobiera wpis z ht
					{
                        // Transform and Korekta signal failure with an empty string after showing
                        // their own message, so only a return is needed here.
                        edekl = Transform(dane_in, wpis.Value.ToString());
                        if (edekl.Length==0)
                            return false;

                        if (feeder.JestKorekta)
                        {
                            edekl = Korekta(edekl, feeder.fPrzyczyna_korekty);
                            if (edekl.Length == 0)
                                return false;
                        }

                        if (!feeder.Utworz(edekl))
                        {
                            MessageBox.Show("Błąd zapisu danych rozliczenia.", "Zapis danych rozliczenia");
                            return false;
                        }
                    }
                }


				else
                {
					// Forms other than the yearly settlement use the one stylesheet the feeder
					// names, with the same correction and save steps as each yearly entry.
					edekl=Transform(dane_in, feeder.xslt);
					if (edekl.Length==0)
						return false;

					if (feeder.JestKorekta)
					{
						edekl = Korekta(edekl, feeder.fPrzyczyna_korekty);
						if (edekl.Length == 0)
							return false;
					}

					if (!feeder.Utworz(edekl))
					{
						MessageBox.Show("Błąd zapisu danych rozliczenia.", "Zapis danych rozliczenia");
						return false;
					}
				}
			}
			catch (Exception e)
			{
				// Any exception from parsing, XPath or the feeder ends up here and is shown with
				// its type and message.
				MessageBox.Show("Przechwycono wyjątek "+e.GetType().ToString()+" o treści:\n"+e.Message, "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			
			return true;
		}

		/// <summary>
		/// Returns the inner text of the first match, or an empty string when the path matches
		/// nothing, so callers cannot tell a missing element from an empty one.
		/// </summary>
		private string SelectSingleNodeValue(XmlDocument input, XmlNamespaceManager xnmgr, string xpath)
		{
			XmlNode xNode;
			xNode = input.SelectSingleNode(xpath, xnmgr);
			if (xNode==null)
				return "";
			return xNode.InnerText;
		}

		/// <summary>
		/// Signs the feeder's DaneDoWysylki and passes the result to feeder.Podpisz as Base64 of
		/// UTF-8 text. Bulk data is first reserialized, zipped as the single entry dane.xml and
		/// Base64-encoded before signing; other data is signed as given.
		/// </summary>
		public bool PodpiszEdeklaracje()
		{
			send_status="";
			send_status_opis="";
		
			// pobieramy dane wynikowe z dogrywki Jupitera, dostepne w zmiennej DaneDoWysylki
			string dane_in=feeder.DaneDoWysylki;

			if (dane_in.Length==0)
			{
				MessageBox.Show("Błąd pobierania danych do podpisu.","Pobieranie danych");
				return false;
			}

			try
			{
                // Created lazily, so one library instance serves repeated sign calls until
                // UtworzEdeklaracje clears it.
                if (xlib == null)
                    xlib = new XAdesLibrary();

                string dane;

                if (feeder.IsBulk())        //tworzenie pliku zip ...
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(dane_in);

                    MemoryStream msXml = new MemoryStream();
                    // Save writes the parsed document rather than the original string, so the
                    // zipped bytes come from the reserialized XML.
                    doc.Save(msXml);
                    // Save leaves the position at the end of the stream; rewinding lets the zip
                    // entry read the XML from its first byte.
                    msXml.Seek(0, SeekOrigin.Begin);

                    MemoryStream ms = new MemoryStream();
                    // Disposing the ZipStorer finishes the archive, so ms.ToArray is taken only
                    // after the using block has closed.
                    using (ZipStorer zipOut = ZipStorer.Create(ms, ""))
                    {
                        zipOut.AddStream(ZipStorer.Compression.Deflate, "dane.xml", msXml, DateTime.Now, "");
                    }

                    byte[] mszip = ms.ToArray();
                    string base64zipBulk = System.Convert.ToBase64String(mszip);

                    dane = xlib.Sign(base64zipBulk);        //podwójne kodowanie Base64
                }
                else                    // ... lub xml - bez ZIP
                    dane = xlib.Sign(dane_in);

                // A null result from Sign is the only failure signal checked, and the method
                // returns false here without a message.
                if (dane == null)       //jeżeli podpisywanie się nie udało
                    return false;

                // The signed text gets an XML declaration naming UTF-8, which matches the encoding
                // used on the next line.
                dane = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + dane;

                dane = Convert.ToBase64String(Encoding.UTF8.GetBytes(dane));
                if (!feeder.Podpisz(dane))
                {
                    MessageBox.Show("Błąd zapisu podpisanych danych.", "Zapis danych rozliczenia");
                    return false;
                }
			}
			catch (Exception e)
			{
				// Exceptions from zipping, signing or the feeder are all reported under the
				// signing title.
				MessageBox.Show("Błąd podpisu: \r\n"+e.Message,"Błąd podpisu", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return false;
			}
			return true;
		}

        /// <summary>
        /// Compresses the UTF-8 form of str with raw Deflate and returns the bytes. Disposing the
        /// writer closes the DeflateStream and flushes its last block, and ToArray still works on
        /// the MemoryStream once it is closed, so the return must stay after the inner using
        /// blocks.
        /// </summary>
        public static byte[] ZipStr(String str)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream deflate =
                  new DeflateStream(output, CompressionMode.Compress))
                {
                    using (StreamWriter writer =
                      new StreamWriter(deflate, System.Text.Encoding.UTF8))
                    {
                        writer.Write(str);
                    }
                }
                return output.ToArray();
            }
        }

        /// <summary>
        /// Picks the kind of taxpayer identifier: 'N' when nip parses as a positive whole number,
        /// else 'P' when pesel does, else null. NIP wins when both are valid. A value that fails
        /// Int64.Parse, such as one with dashes, is skipped without a message and the other is
        /// tried, so a nip of '12-3' with a pesel of '5' gives 'P'; '0' also fails the test.
        /// </summary>
        private string GetIdp(string pesel, string nip)
        {
            if (nip != null && nip.Length > 0)
            {
                try
                {
                    long n = Int64.Parse(nip);
                    if (n > 0)
                        return "N";
                }
                catch (Exception)
                {
                }
            }
            if (pesel != null && pesel.Length > 0)
            {
                try
                {
                    long n = Int64.Parse(pesel);
                    if (n > 0)
                        return "P";
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Builds an authorization node from the personal data in DaneDoWysylki by running
        /// SIG-2008_v2-0.xsl with that data passed as parameters, then appends the node to the root
        /// and returns the whole XML. Returns null on a load or identifier failure, and the strings
        /// nic1 or nic2 when the stylesheet fails.
        /// </summary>
        private string _USUNAC_WezelAutoryzacjaSU(string kwota_wprowadzona)
		{
			XmlDocument doc = new XmlDocument();
			XmlDocumentFragment docFragment = doc.CreateDocumentFragment();

			//pobierz dane do podpisu - jako string
			string dane_in=feeder.DaneDoWysylki;

			if (dane_in.Length==0)
			{
				MessageBox.Show("Błąd pobierania danych do autoryzacji.","Pobieranie danych");
				return null;
			}
			//zaladuj XML-owy dokument z podpisanymi juz deklaracjami 
			XmlTextReader reader;
			try
			{
				reader = new XmlTextReader(dane_in, XmlNodeType.Document, null);
				doc.Load(reader);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				return null;
			}
			//przygotowanie Fragmentu xml z danymi do autoryzacji dla PIT-37
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			// XPath has no default namespace, so the root's default namespace is bound to the
			// prefix x for the queries below.
			string nsTns = doc.DocumentElement.GetNamespaceOfPrefix("");
			nsmgr.AddNamespace("x", nsTns);
			nsmgr.AddNamespace("etd", doc.DocumentElement.GetNamespaceOfPrefix("etd"));

			string nip = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:NIP");
			string imie = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:ImiePierwsze");
			string nazwisko = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:Nazwisko");
			string data_urodzenia = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:DataUrodzenia");
			string pesel = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:PESEL");
			// The amount is rewritten with '.' as its separator, so '12,50' becomes '12.50' under
			// a culture that uses a comma.
			string kwota = kwota_wprowadzona.Replace(DecimalSeparator().ToString(), ".");

            string idp = GetIdp(pesel, nip);
            if (idp == null)
            {
                MessageBox.Show("Brak poprawnego identyfikatora (nip lub pesel)");
                return null;
            }

            // The stylesheet gets all of its data from parameters, so its input is just an empty
            // dummy element.
            string dane = "<dummy></dummy>";
            //zaladuj transformacje XSL:
            XmlDocument docDummy = new XmlDocument();
            XmlDocument docOut = new XmlDocument();
            XsltArgumentList xslArg = new XsltArgumentList();
            xslArg.AddParam("idp", "", idp);
            xslArg.AddParam("nip", "", nip);
            xslArg.AddParam("pesel", "", pesel);
            xslArg.AddParam("imie_pierwsze", "", imie);
            xslArg.AddParam("nazwisko", "", nazwisko);
            xslArg.AddParam("data_urodzenia", "", data_urodzenia);
            xslArg.AddParam("kwota", "", kwota);
            XslTransform xslTran = null;
            string fileName = Application.StartupPath + "\\xsl\\SIG-2008_v2-0.xsl";
            try
            {
                xslTran = new XslTransform();
                xslTran.Load(fileName);

            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return "nic1";
            }
            //transformuj dokument
            XmlTextReader readerDummy;
            try
            {
                readerDummy = new XmlTextReader(dane, XmlNodeType.Document, null);
                docDummy.Load(readerDummy);
                docOut.Load(xslTran.Transform(docDummy, xslArg, (XmlResolver)null));

                readerDummy.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return "nic2";
            }
            docFragment.InnerXml = docOut.InnerXml;
            doc.DocumentElement.AppendChild(docFragment);


            return doc.InnerXml;
		}

        /// <summary>
        /// Runs SIG-2008_v2-0.xsl on the full DaneDoWysylki with the amount as the only parameter
        /// and returns the resulting XML. Returns null after a message if the file cannot be loaded
        /// or the transform fails. The amount is passed on unchanged, so the caller converts the
        /// separator first.
        /// </summary>
        public string WezelAutoryzacja(string kwota_wprowadzona)
        {
            string dane = feeder.DaneDoWysylki;

            XmlDocument doc = new XmlDocument();
            XmlDocument docOut = new XmlDocument();

            XsltArgumentList xslArg = new XsltArgumentList();
            xslArg.AddParam("kwota", "", kwota_wprowadzona);
            XslTransform xslTran = null;
            string fileName = Application.StartupPath + "\\xsl\\SIG-2008_v2-0.xsl";
            try
            {
                xslTran = new XslTransform();
                xslTran.Load(fileName);
            }
            catch (Exception)
            {
                MessageBox.Show("Brak pliku: " + fileName, "Błąd");
                return null;
            }
            //transformuj dokument
            XmlTextReader reader;
            try
            {
                reader = new XmlTextReader(dane, XmlNodeType.Document, null);
                doc.Load(reader);

                docOut.Load(xslTran.Transform(doc, xslArg, (XmlResolver)null));

                reader.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return null;
            }

            return docOut.InnerXml;
        }


		/// <summary>
		/// Checks the amount and builds the authorization node from the stylesheet. The node is
		/// appended as the last child of the root of DaneDoWysylki, and Base64 of the UTF-8 text
		/// goes to feeder.Autoryzuj.
		/// </summary>
		public bool Autoryzuj(string kwota_wprowadzona)
		{		
            // wprowadzona kwota powinna byc w kropkowej
            // postaci decimalnej; maks 2 miejsca po kropce
            if (!IsNumeric(kwota_wprowadzona))
            {
                MessageBox.Show("Błędna kwota.\nSuma przychodów powinna być liczbą dodatnią z maksimum dwoma miejscami dziesiętnymi.", "Autoryzowanie danych");
                return false;
            }

            // IsNumeric converts the separator only in its own copy, so the string is converted
            // again here before it goes into the stylesheet.
            kwota_wprowadzona = kwota_wprowadzona.Replace(DecimalSeparator().ToString(), ".");
            // WezelAutoryzacja reads DaneDoWysylki itself, before the empty check below, so an
            // empty value already fails there as an XML load error.
            string wezel = WezelAutoryzacja(kwota_wprowadzona);
            if (wezel == null)
                return false;
            
            XmlDocument doc = new XmlDocument();
			XmlDocumentFragment docFragment = doc.CreateDocumentFragment();

            string dane_in = feeder.DaneDoWysylki;

			if (dane_in.Length==0)
			{
				MessageBox.Show("Błąd pobierania danych do autoryzacji.","Pobieranie danych");
				return false;
			}

			//zaladuj XML-owy dokument z podpisanymi juz deklaracjami
			XmlTextReader reader;
			try
			{
                reader = new XmlTextReader(dane_in, XmlNodeType.Document, null);
                doc.Load(reader);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				return false;
			}

			// InnerXml parses the node text in the context of doc, so the stylesheet output must
			// be well-formed XML; AppendChild then moves the parsed nodes under the root.
			docFragment.InnerXml = wezel;
			doc.DocumentElement.AppendChild(docFragment);
		
            string base64 = stringToBase64(doc.InnerXml);


			//dodajemy sekcje autoryzacji do deklaracji i zapisujemy je do XDP
			if (!feeder.Autoryzuj(base64))
			{
				MessageBox.Show("Błąd zapisu autoryzowanych danych.", "Zapis danych rozliczenia");
				return false;
			}

			return true;
		}

        /// <summary>
        /// Builds the DaneAutoryzujace element by string concatenation instead of a stylesheet.
        /// PESEL takes precedence over NIP here, the reverse of GetIdp, and with neither present
        /// the method returns false.
        /// </summary>
        public bool _USUNAC_AutoryzujOld(string kwota_wprowadzona)
        {
            // wprowadzona kwota powinna byc w kropkowej
            // postaci decimalnej; maks 2 miejsca po kropce
            if (!IsNumeric(kwota_wprowadzona))
            {
                MessageBox.Show("Błędna kwota.\nSuma przychodów powinna być liczbą dodatnią z maksimum dwoma miejscami dziesiętnymi.", "Autoryzowanie danych");
                return false;
            }

            XmlDocument doc = new XmlDocument();
            XmlDocumentFragment docFragment = doc.CreateDocumentFragment();

            string dane_in = feeder.DaneDoWysylki;

            if (dane_in.Length == 0)
            {
                MessageBox.Show("Błąd pobierania danych do autoryzacji.", "Pobieranie danych");
                return false;
            }

            //zaladuj XML-owy dokument z podpisanymi juz deklaracjami
            XmlTextReader reader;
            try
            {
                reader = new XmlTextReader(dane_in, XmlNodeType.Document, null);
                doc.Load(reader);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
                return false;
            }
            //przygotowanie Fragmentu xml z danymi do autoryzacji
            XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
            string nsTns = doc.DocumentElement.GetNamespaceOfPrefix("");
            nsmgr.AddNamespace("x", nsTns);
            nsmgr.AddNamespace("etd", doc.DocumentElement.GetNamespaceOfPrefix("etd"));

            string nip = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:NIP");
            string imie = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:ImiePierwsze");
            string nazwisko = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:Nazwisko");
            string data_urodzenia = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:DataUrodzenia");
            string pesel = SelectSingleNodeValue(doc, nsmgr, "x:Deklaracja/x:Podmiot1/etd:OsobaFizyczna/etd:PESEL");
            string kwota = kwota_wprowadzona.Replace(DecimalSeparator().ToString(), ".");

            string id_podatnika = "";
            if (!pesel.Equals(""))
            {
                id_podatnika = "<podp:PESEL>" + pesel + "</podp:PESEL>";
            }
            else if (!nip.Equals(""))
            {
                id_podatnika = "<podp:NIP>" + nip + "</podp:NIP>";
            }
            else
            {
                MessageBox.Show("Błąd zapisu autoryzowanych danych.", "Zapis danych rozliczenia");
                return false;
            }

            // The podp prefix is declared on the element itself, so the fragment parses without
            // the document declaring it.
            docFragment.InnerXml =
            "<podp:DaneAutoryzujace xmlns:podp=\"http://e-deklaracje.mf.gov.pl/Repozytorium/Definicje/Podpis/\">" +
                            id_podatnika +
                            "<podp:ImiePierwsze>" + imie + "</podp:ImiePierwsze>" +
                            "<podp:Nazwisko>" + nazwisko + "</podp:Nazwisko>" +
                            "<podp:DataUrodzenia>" + data_urodzenia + "</podp:DataUrodzenia>" +
                            "<podp:Kwota>" + kwota + "</podp:Kwota>" +
                             "</podp:DaneAutoryzujace>";

            doc.DocumentElement.AppendChild(docFragment);

            string base64 = stringToBase64(doc.InnerXml);

            //dodajemy sekcje autoryzacji do deklaracji i zapisujemy je do XDP
            if (!feeder.Autoryzuj(base64))
            {
                MessageBox.Show("Błąd zapisu autoryzowanych danych.", "Zapis danych rozliczenia");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Signed and unsigned sends differ only in the SOAP method name, and each name also
        /// depends on the bulk flag.
        /// </summary>
        public bool SendSignedDoc()
		{
			if (feeder.IsBulk())
				return this.WyslijEdeklaracje("wyslijDokumentZbiorczy");
			else
				return this.WyslijEdeklaracje("sendDocument");
		}
		public bool SendUnsignedDoc()
		{
			if (feeder.IsBulk())
				return this.WyslijEdeklaracje("wyslijNiepodpisanyDokumentZbiorczy");
			else
				return this.WyslijEdeklaracje("sendUnsignDocument");
		}
		/// <summary>
		/// Wraps DaneDoWysylki in a SOAP envelope for request_method, posts it, and reads status,
		/// statusOpis and an optional refId from the reply. All three are then passed to
		/// feeder.Wyslij. The status pair stays in the public fields even when feeder.Wyslij fails.
		/// </summary>
		private bool WyslijEdeklaracje(string request_method)
		{
			send_status="";
			send_status_opis="";

			XmlDocument xd=new XmlDocument();
			string ref_id="";

			string dane_in=feeder.DaneDoWysylki;

			if (dane_in.Length==0)
			{
				MessageBox.Show("Błąd pobierania danych do wysyłki.","Pobieranie danych");
				return false;
			}

			// Built before the try, so content that does not fit into the envelope throws out of
			// this method instead of showing a message.
			dane_in = CreateSoapEnvelope(request_method, dane_in).InnerXml;

			try
			{
                // The setting is process-wide and replaces the default protocol list. PobierzUPO
                // sets it too, as a UPO may be fetched in a session that sent nothing.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				// The query ?wsdl is appended to the endpoint; non-bulk hosts get the service path
				// added first.
				HttpWebRequest httpWReq=(HttpWebRequest)WebRequest.Create(Url+(feeder.IsBulk() ? "" : "/uslugi/dokumenty")+"?wsdl");

				httpWReq.ContentType="application/soap+xml";
				httpWReq.Method="POST";

				// Closing the writer ends the request body, and GetResponse is called only after
				// that.
				StreamWriter myWriter = new StreamWriter(httpWReq.GetRequestStream());
				myWriter.Write(dane_in);
				myWriter.Close();

				using (HttpWebResponse httpWResp=(HttpWebResponse)httpWReq.GetResponse())
				{
					using (Stream respStream=httpWResp.GetResponseStream())
					{
						XmlTextReader xtr=new XmlTextReader(respStream);
						xtr.DtdProcessing = DtdProcessing.Prohibit;
						xd.Load(xtr);
						// Tags are matched by their qualified name, so the reply must use the
						// prefix ns. A missing status or statusOpis makes Item(0) null, and the
						// exception this throws is not caught by the WebException handler below.
						send_status=xd.GetElementsByTagName("ns:status").Item(0).InnerText;
						send_status_opis=xd.GetElementsByTagName("ns:statusOpis").Item(0).InnerText;
						// The refId element is optional; without it ref_id stays an empty string
						// when passed to the feeder.
						if (xd.GetElementsByTagName("ns:refId").Count>0)
						{
							ref_id=xd.GetElementsByTagName("ns:refId").Item(0).InnerText;
						}
					}
				}
			}
			catch (WebException ewe)
			{
				// A certificate trust failure gets its own hint, and any response body is still
				// shown after it.
				if (ewe.Status==WebExceptionStatus.TrustFailure)
				{
					MessageBox.Show("Serwer z którym aplikacja się łączy ma prawdopodobnie problemy z certyfikatem zabezpieczeń. \nWyjaśnienie znajduje się w pliku aplikacji pomocy pod hasłem:\n 'Połączenie z serwerem testowym Ministerstwa Finansów'.","Wysyłanie e-deklaracji");
				}
				
				// ContentLength is -1 when the length is unknown, which also passes this test, so
				// only an explicit zero skips reading the body.
				if ((ewe.Response!=null)&&(ewe.Response.ContentLength!=0))
				{	//wyświetlanie komunikatu z serwera
					using (Stream respStream=ewe.Response.GetResponseStream())
					{
						using(StreamReader respReader=new StreamReader(respStream))
						{
							MessageBox.Show(respReader.ReadToEnd());
						}
					}
				}

				return false;
			}

			if (!feeder.Wyslij(ref_id, send_status, send_status_opis))
			{				
				MessageBox.Show("Błąd zapisu danych.", "Wysyłanie danych");
				return false;
			}

			return true;
		}


		/// <summary>
		/// Requests the UPO for the feeder's reference number and passes status, description and
		/// UPO text to feeder.PobierzUPO. Returns true only if that call succeeds and the status is
		/// 200.
		/// </summary>
		public bool PobierzUPO()
		{
			send_status="";
			send_status_opis="";

			XmlDocument xd=new XmlDocument();
			string upo_result="";

			// A null, empty or whitespace-only reference number is rejected before any request is
			// made.
			string dane_in=feeder.Numer_referencyjny_wysylki;
			if (dane_in!=null)
				dane_in=dane_in.Trim();
			if ((dane_in==null)||(dane_in.Length==0))
			{
				MessageBox.Show("Błąd pobierania numeru referencyjnego.","Pobieranie danych");
				return false;
			}
			if (feeder.IsBulk())
				dane_in = CreateSoapEnvelope("pobierzUPO", dane_in).InnerXml;
			else
				dane_in = CreateSoapEnvelope("requestUPO", dane_in).InnerXml;

			try
			{
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				HttpWebRequest httpWReq=(HttpWebRequest)WebRequest.Create(Url+(feeder.IsBulk() ? "" : "/uslugi/dokumenty")+"?wsdl");

				httpWReq.ContentType="application/soap+xml";
				httpWReq.Method="POST";

				StreamWriter myWriter = new StreamWriter(httpWReq.GetRequestStream());
				myWriter.Write(dane_in);
				myWriter.Close();

				using (HttpWebResponse httpWResp=(HttpWebResponse)httpWReq.GetResponse())
				{
					using (Stream respStream=httpWResp.GetResponseStream())
					{
						XmlTextReader xtr=new XmlTextReader(respStream);
						xtr.DtdProcessing = DtdProcessing.Prohibit;
						xd.Load(xtr);
						// The upo element may be absent from the reply, and upo_result then stays
						// empty.
						if (xd.GetElementsByTagName("ns:upo").Count>0)
						{
							upo_result=xd.GetElementsByTagName("ns:upo").Item(0).InnerText;
						}
						send_status_opis=xd.GetElementsByTagName("ns:statusOpis").Item(0).InnerText;
						send_status=xd.GetElementsByTagName("ns:status").Item(0).InnerText;
					}
				}
			}
			catch (WebException ewe)
			{
				if (ewe.Status==WebExceptionStatus.TrustFailure)
				{
					MessageBox.Show("Serwer z którym aplikacja się łączy ma prawdopodobnie problemy z certyfikatem zabezpieczeń. \nWyjaśnienie znajduje się w pliku aplikacji pomocy pod hasłem:\n 'Połączenie z serwerem testowym Ministerstwa Finansów'.","Wysyłanie e-deklaracji");
				}
				
				if ((ewe.Response!=null)&&(ewe.Response.ContentLength!=0))
				{	//wyświetlanie komunikatu z serwera
					using (Stream respStream=ewe.Response.GetResponseStream())
					{
						using(StreamReader respReader=new StreamReader(respStream))
						{
							MessageBox.Show(respReader.ReadToEnd());
						}
					}
				}
				return false;
			}
			// Computed before the feeder call but returned after it, so the feeder receives the
			// reply for any status. A status other than 200 then returns false with no message.
			bool status_ok=(send_status.Trim()=="200");
			if (!feeder.PobierzUPO(send_status, send_status_opis, upo_result))
			{				
				MessageBox.Show("Błąd pobierania UPO.", "Wysyłanie danych");
				return false;
			}

			return status_ok;
		}



		/// <summary>
		/// The stylesheet runs on a dummy document, with the reason as its only input. Returns the
		/// resulting XML, or "" if the stylesheet cannot be loaded or the transform fails.
		/// </summary>
		private string WezelKorekta(string przyczyna)
		{
			string dane="<dummy></dummy>";
			XmlDocument doc = new XmlDocument();

			XmlDocument docOut = new XmlDocument();
			//zaladuj XML-owy dokument z danymi 
			XmlTextReader reader;
			
			//zaladuj transformacje XSL:
			XsltArgumentList xslArg = new XsltArgumentList();
			// The reason is the only input. ORD-ZU(2).xsl is loaded again from the xsl folder
			// under the application's start path on each call.
			xslArg.AddParam("przyczyna", "",przyczyna);
			XslTransform xslTran = null;
			string fileName=Application.StartupPath+"\\xsl\\ORD-ZU(2).xsl";
			try
			{
				xslTran = new XslTransform();
				xslTran.Load(fileName);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				return "";
			}
			
			try
			{
				reader = new XmlTextReader(dane, XmlNodeType.Document, null);
				doc.Load(reader);
				
				docOut.Load(xslTran.Transform(doc, xslArg, (XmlResolver)null));
				
				reader.Close();
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				return "";
			}
			
			return docOut.InnerXml;
		}
		/// <summary>
		/// Returns "" when the input does not parse or the attachment cannot be made, which callers
		/// treat as an error. Returns the input unchanged when there is no reason or when an ORD-ZU
		/// attachment is already present. Otherwise the attachment is added.
		/// </summary>
		private	string Korekta(string dane_in, string przyczyna)
		{
			//zaladuj XML-owy dokument
			XmlDocument doc = new XmlDocument();
			XmlTextReader reader;
			try
			{
				reader = new XmlTextReader(dane_in, XmlNodeType.Document, null);
				doc.Load(reader);
			}
			catch (Exception e)
			{
				MessageBox.Show(e.ToString());
				return "";
			}
			
			XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
			string nsTns = doc.DocumentElement.GetNamespaceOfPrefix("");
			nsmgr.AddNamespace("x", nsTns);

			string przyczyna_korekty=przyczyna;

			// Whitespace alone and the literal text '(null)' both count as no reason.
			if (przyczyna_korekty==null || przyczyna_korekty.Trim()=="" || przyczyna_korekty.Trim()=="(null)")
			{
				return dane_in;
			}

			XmlNode docZalaczniki;

			//1.
			//Sprawdzam, czy jest wezel Zalaczniki
			XmlNode dodaj_zalacznik=doc.SelectSingleNode("x:Deklaracja/x:Zalaczniki", nsmgr);
			
			// A new Zalaczniki is appended as the last child of the root, in the root's namespace,
			// so the same x:Zalaczniki path matches it.
			if (dodaj_zalacznik==null)
			{
				//Jesli brak: tworzymy nowy
				XmlElement xe= doc.CreateElement("Zalaczniki",doc.DocumentElement.NamespaceURI);
				doc.DocumentElement.AppendChild(xe);
				docZalaczniki = xe;
			}
			else
			{
				//Jesli wezel istnieje dodaje ord-zu w razie jej braku:
				docZalaczniki = doc.SelectSingleNode("x:Deklaracja/x:Zalaczniki", nsmgr);
				if (docZalaczniki.HasChildNodes)
				{
					for (int i = 0; i < docZalaczniki.ChildNodes.Count; i++)
					{
						// Each existing attachment is checked by the first six characters of its
						// text, and one starting with ORD-ZU means nothing is added. Text shorter
						// than six characters makes Substring throw, which UtworzEdeklaracje
						// reports through its catch.
						if (docZalaczniki.ChildNodes[i].InnerText.Substring(0, 6).Equals("ORD-ZU"))
						{
							return dane_in;
						}
					}
				}
			}
			//2.
			string zalacznik = WezelKorekta(przyczyna_korekty);
			if (zalacznik.Length == 0)
				return "";
			// Concatenating InnerXml reparses the existing children together with the new node, so
			// existing attachments are rebuilt rather than kept as the same node objects.
			docZalaczniki.InnerXml = docZalaczniki.InnerXml + zalacznik;
			return doc.InnerXml;
		}


        /// <summary>
        /// Applies the named stylesheet from the xsl folder to dane_in and returns the resulting
        /// XML, or an empty string after a message on any failure. In bulk mode the input is first
        /// narrowed to the MERGED_DATA element of the BULK decldata, so the stylesheet sees that
        /// element as its document root.
        /// </summary>
        private string Transform(string dane_in, string plik_xslt)
        {
            string xml_wynik = "";

            XmlDocument doc = new XmlDocument();

            if (feeder.IsBulk())
            {
                try
                {
                    doc.LoadXml(dane_in);
                    XmlNode merge = doc.SelectSingleNode("rozl/rozldecldata/decldata[@name='BULK']/MERGED_DATA");
                    if (merge != null)
                        dane_in = merge.OuterXml;
                    else
                    {
                        MessageBox.Show("Brak danych zbiorczych");
                        return "";
                    }
                }
                catch (Exception mError)
                {
                    MessageBox.Show(mError.Message);
                    return "";
                }

            }

            XmlDocument docOut = new XmlDocument();
            string fileName=Application.StartupPath+"\\xsl\\"+plik_xslt;

            XslTransform xslTran = null;

            try
            {
                xslTran = new XslTransform();
                xslTran.Load(fileName);
            }
            catch (Exception)
            {
                MessageBox.Show("Nie udało się otworzyć pliku: " + fileName, "Błąd");
                return "";
            }

            //transformuj dokument
            XmlTextReader reader;

            try
            {
                // The bulk lookup already used doc, and Load replaces its content with the chosen
                // input.
                reader = new XmlTextReader(dane_in, XmlNodeType.Document, null);
                doc.Load(reader);
                // No argument list is passed, so the stylesheet runs with its parameters at their
                // defaults.
                docOut.Load(xslTran.Transform(doc, null, (XmlResolver)null));

                xml_wynik = docOut.InnerXml;
                reader.Close();

                return xml_wynik;

            }
            catch (Exception ev)
            {
            MessageBox.Show(ev.Message);
            return "";
            }

        }

		/// <summary>
		/// Builds a SOAP 1.2 envelope with WS-Addressing headers. Its body holds a request_method
		/// element wrapping a document element, and content is placed inside document.
		/// </summary>
		private XmlDocument CreateSoapEnvelope(string request_method, string content)
		{
			// The message id is the number of seconds since 1970 in UTC, formatted as a double in
			// the current culture, so its decimal separator may be a comma.
			TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);
			double seconds = t.TotalSeconds;
			string message_id = seconds.ToString();

			string koperta="<?xml version=\"1.0\" encoding=\"UTF-8\"?>"+
				"<soapenv:Envelope xmlns:soapenv=\"http://www.w3.org/2003/05/soap-envelope\" " +
				"xmlns:wsa=\"http://www.w3.org/2005/08/addressing\">" +
				"<soapenv:Header><wsa:To>"+Url+"</wsa:To>" +
				"<wsa:MessageID>urn:uuid:" +message_id +"</wsa:MessageID>" +
				"<wsa:Action>urn:"+request_method+"</wsa:Action></soapenv:Header>" +
				"<soapenv:Body>" +
				"<ns1:"+request_method+" xmlns:ns1=\""+Url+"//xsd\"><ns1:document></ns1:document></ns1:"+request_method+">" +
				"</soapenv:Body></soapenv:Envelope>";

            StringBuilder sb = new StringBuilder(koperta);
			// Content is inserted before the closing document tag without escaping, so it becomes
			// part of the markup; LoadXml below throws if the result is not well-formed.
			sb.Insert(sb.ToString().IndexOf("</ns1:document>"), content);


			XmlDocument doc=new XmlDocument();
			doc.LoadXml(sb.ToString());

			return doc;
		}
		/// <summary>
		/// Accepts digits, an optional separator and at most two decimals, after the current
		/// culture's separator has been turned into '.'. Under a comma culture '12,5' and '12.'
		/// pass, while '-1', ',5' and '12,345' fail.
		/// </summary>
		private static bool IsNumeric(string number)
		{
			char decSep = DecimalSeparator();
			number = number.Replace(decSep.ToString(), ".");
			
			System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex(@"^\d+\.?\d{0,2}$");

			return r.Match(number).Success;
		}
		/// <summary>
		/// Uses CurrentCulture (the regional number format) and only the first character of its
		/// separator.
		/// </summary>
		public static char DecimalSeparator()
		{
			CultureInfo ci = CultureInfo.CurrentCulture;
			NumberFormatInfo ni = (NumberFormatInfo)ci.NumberFormat.Clone();
			return ni.NumberDecimalSeparator.ToCharArray()[0];
		}
        /// <summary>
		/// Encode a string Using Base64
		/// </summary>
		public string stringToBase64(string s)
		{
			try
			{
				byte[] buf = new byte[s.Length];
				buf = System.Text.Encoding.UTF8.GetBytes(s);
				return   System.Convert.ToBase64String(buf);
			}
			catch(Exception e)
			{
				// Any encoding failure is rethrown as a plain Exception that carries only the
				// original message.
				throw new Exception("stringToBase64 error: " + e.Message);
			}
		}

	}
}
