/*
 * Wraps one JPK XML file and tracks it through a send workflow: verification, signing, init
 * upload, blob put, finish upload and status/UPO retrieval. The constructor parses the JPK text,
 * reads header fields with namespace-agnostic XPath, and then either restores earlier state from a
 * saved PlikiJPK string or starts a new one. Each workflow method stores its payload or server
 * response, updates send_status/send_status_opis and the latest Wysylka, and may set
 * Ostatnia_akcja, which stamps a time and raises ActionEvent. XmlSaveStr rebuilds the save
 * document from current state and Load reads it back. A successful FinishUpload and every Status
 * call append a record to wysylki.log.
 */
using System;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using System.Collections;
using System.Windows.Forms;
using System.IO;

namespace Paka
{
	/// <summary>
	/// One instance holds one JPK file, its save document and its list of sends; the workflow
	/// methods mutate this shared state step by step.
	/// </summary>
	public class JPKSupport
	{
		#region fields
		/// <summary>
		/// Set only by the Processor getter; InitUploadSigned, PutBlob, FinishUpload and Status
		/// read this field directly, so Processor must have been read before they run.
		/// </summary>
		private JPKLib processor;

		public delegate void ActionHandler(JPKSupport caller);
		private ActionHandler actionHandler;
		/// <summary>
		/// Adding and removing handlers locks the instance. The handler is raised by the
		/// Tryb_roboczy and Ostatnia_akcja setters.
		/// </summary>
		public event ActionHandler ActionEvent
		{
			add { lock (this) { actionHandler += value; } }
			remove { lock (this) { actionHandler -= value; } }
		}

		//wint user setable stuff:
		public static bool trybDomyslny = true;
		public static bool ukryj_testowy = false;
		public string JPK_name;
		public string JPK_schema_path;
		public string JPK_content_txt;
		public XmlDocument JPK_content_xml;
		public string kod_formularza;
		public string kod_systemowy;
		public string data_od_do;
		public string nazwa_pelna;
		public string data_wytworzenia;
		protected string cel_zlozenia;
		public static string celPobrany;
		/// <summary>
		/// Base64 text of the encrypted JPK bytes. It is set by CreateEncryptedJPK and restored by
		/// Load from DaneJPKDoWysylki.
		/// </summary>
		protected string encrypted_jpk_content_txt;
        
		protected XmlDocument init_upload_xml = new XmlDocument();
        /// <summary>
        /// Save document whose root is PlikiJPK; it is cleared and rebuilt on every read of
        /// XmlSaveStr.
        /// </summary>
        public XmlDocument dane_Elfina_xml;
		protected string init_upload_txt_signed;
        #endregion

		protected XmlDocument init_upload_xml_response = new XmlDocument();
		public string send_status = "";
		public string send_status_opis = "";

		protected XmlDocument put_blob_xml_response = new XmlDocument();
		protected XmlDocument finish_upload_xml_response = new XmlDocument();
		protected XmlDocument status_xml_response = new XmlDocument();

        /// <summary>
        /// One Wysylka per InitUploadSigned call, or per Testowa/Robocza node restored by Load.
        /// </summary>
        protected ArrayList wysylki;
		protected Wysylka ostatnia_wysylka;
		protected bool tryb_roboczy;
		protected Action ostatnia_akcja;
		private string id;
		/// <summary>
		/// Holds "yyyy-MM-dd HH:mm:ss" text and is reset on every Ostatnia_akcja change;
		/// DataKontekstowa returns it only while there is no send.
		/// </summary>
		protected string data_kontekstowa;

        /// <summary>
        /// JPK_content_txt must be well-formed XML or LoadXml throws. Setting Tryb_roboczy here
        /// raises ActionEvent, but no handler can be attached yet.
        /// </summary>
        public JPKSupport(string JPK_content_txt, string JPK_name, string OldSave)
		{
            wysylki = new ArrayList();
			data_kontekstowa = DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");

			Tryb_roboczy = trybDomyslny;
			Cel_zlozenia = celPobrany;

			JPK_content_xml = new XmlDocument();		
			JPK_content_xml.LoadXml(JPK_content_txt);
			this.JPK_name = JPK_name;
			this.JPK_content_txt = JPK_content_txt;
            dane_Elfina_xml = new XmlDocument();

			// local-name() lets these XPaths match whatever namespace the JPK uses, since no
			// namespace manager is passed. Any missing node yields "".
			kod_formularza = GetNodeValue(JPK_content_xml, "//*[local-name() = 'KodFormularza']");
			kod_systemowy = GetNodeValue(JPK_content_xml, "//*[local-name() = 'KodFormularza']/@*[local-name() = 'kodSystemowy']");
			// With DataOd A and DataDo B this gives "A - B"; if both are missing the result is " -
			// ".
			data_od_do = GetNodeValue(JPK_content_xml, "//*[local-name() = 'DataOd']") + " - " + GetNodeValue(JPK_content_xml, "//*[local-name() = 'DataDo']");
			nazwa_pelna = GetNodeValue(JPK_content_xml, "//*[local-name() = 'PelnaNazwa']");
			data_wytworzenia = GetNodeValue(JPK_content_xml, "//*[local-name() = 'DataWytworzeniaJPK']");
			// Replaces the timestamp set above with the JPK's own creation date text, or with ""
			// if that node is absent.
			data_kontekstowa = data_wytworzenia;
			
			// A non-empty OldSave is expected to be earlier XmlSaveStr output. Otherwise InitSave
			// creates a fresh id and an empty root. Load runs in both cases; on an empty root it
			// finds nothing and leaves the action at Utworzona.
			if ((OldSave != null) && (OldSave.Length > 0))
			{
				dane_Elfina_xml.LoadXml(OldSave);
			}
			else
			{
				InitSave();
			}
			Load(dane_Elfina_xml);
		}

		#region getters/setters
		public JPKLib Processor
		{
			get
			{				
				if (processor == null)
				{
					processor = new JPKLib(this);
				}
				return processor;
			}
		}

		#endregion

		#region Save/Load
		private void InitSave()
		{
            // The current tick count as decimal text. It is written to the save and to every log
            // record. When restoring a save that has no id attribute, this method is not called,
            // so id stays null.
            this.id = DateTime.Now.Ticks.ToString();
			if (dane_Elfina_xml == null)
			{
				dane_Elfina_xml = new XmlDocument();
			}
			dane_Elfina_xml.LoadXml("<PlikiJPK></PlikiJPK>");
		}

		/// <summary>
		/// Reading this property has side effects. RemoveAll strips the root's attributes and
		/// children, so repeated reads do not pile up PlikJPK elements. The document element must
		/// be PlikiJPK.
		/// </summary>
		public string XmlSaveStr
		{
			get
			{
				XmlNode root = dane_Elfina_xml.SelectSingleNode("PlikiJPK");
				root.RemoveAll();
				XmlAttribute attrib = dane_Elfina_xml.CreateAttribute("Id");
				attrib.Value = id;
				dane_Elfina_xml.DocumentElement.Attributes.Append(attrib);
			 	Save(dane_Elfina_xml);
                return dane_Elfina_xml.OuterXml;
				
			}
		}

        /// <summary>
        /// Appends one PlikJPK element to the given document's root. Optional children are written
        /// only when non-empty, and Load treats a missing node as "".
        /// </summary>
        public void Save(XmlDocument dane_Elfina_xml)
        {
            XmlElement root = dane_Elfina_xml.CreateElement("PlikJPK");

			XmlAttribute attrib = dane_Elfina_xml.CreateAttribute("nazwa");
			attrib.Value = JPK_name;
			root.Attributes.Append(attrib);
			attrib = dane_Elfina_xml.CreateAttribute("tryb");
            if (Tryb_roboczy)
            {
                attrib.Value = "roboczy";
			}
            else
            {
                attrib.Value = "testowy";
			}
			root.Attributes.Append(attrib);
			attrib = dane_Elfina_xml.CreateAttribute("id");
			attrib.Value = id;
			root.Attributes.Append(attrib);

			AddNodeValue(root, "StatusElfina", OstatniaAkcjaOpis);
			AddNodeValue(root, "DataUtworzenia", GetNodeValue("//*[local-name() = 'DataWytworzeniaJPK']"));
			AddNodeValue(root, "DaneJPK", JPK_content_txt);
			if ((encrypted_jpk_content_txt != null) && (encrypted_jpk_content_txt.Length > 0))
			{
				AddNodeValue(root, "DaneJPKDoWysylki", encrypted_jpk_content_txt);
			}
			// init_upload_xml starts as an empty document with OuterXml "", so InitUpload is
			// written only after CreateInitUpload. Its XML is stored as escaped text, not as child
			// nodes.
			if ((init_upload_xml != null) && (init_upload_xml.OuterXml.Length > 0))
			{
                XmlElement InitUploadNode = root.OwnerDocument.CreateElement("InitUpload");
                InitUploadNode.InnerText = init_upload_xml.InnerXml;
                XmlAttribute authAttrib = dane_Elfina_xml.CreateAttribute("sposob_autoryzacji");
                authAttrib.Value = "podpis cyfrowy";
                InitUploadNode.Attributes.Append(authAttrib);
				root.AppendChild(InitUploadNode);
			}

			if ((init_upload_txt_signed != null) && (init_upload_txt_signed.Length > 0))
			{
				AddNodeValue(root, "InitUploadSigned", init_upload_txt_signed);
			}
			
			// Stored as text; Load re-parses it with LoadXml.
			if ((init_upload_xml_response != null) && (init_upload_xml_response.InnerXml.Length > 0))
			{
				AddNodeValue(root, "InitUploadResponse", init_upload_xml_response.InnerXml);
			}

			if ((wysylki != null) && (wysylki.Count > 0))
			{
                XmlElement rootWys = dane_Elfina_xml.CreateElement("Wysylki");
                foreach (Wysylka wysylka in wysylki)
				{
					// Each Wysylka serializes itself into this same document so its nodes can be
					// appended here.
					rootWys.AppendChild(wysylka.XmlAppendChildJPK(dane_Elfina_xml));
				}
                root.AppendChild(rootWys);
			}

			dane_Elfina_xml.DocumentElement.AppendChild(root);
        }

        /// <summary>
        /// XPaths starting with // search the whole document from any context node, so if several
        /// PlikJPK elements exist, the first match wins.
        /// </summary>
        public void Load(XmlDocument dane_Elfina_xml)
        {
			XmlNode root = dane_Elfina_xml.SelectSingleNode("PlikiJPK");
			String tryb = GetAttrValue(root, "//PlikJPK", "tryb");
			if ((tryb != null) && (tryb.Length > 0))
			{
				// Any value other than "roboczy" means test mode. This assignment goes through the
				// property and raises ActionEvent.
				Tryb_roboczy = (tryb == "roboczy");
			}

			String saveId = GetAttrValue(root, "//PlikJPK", "id");
			if ((saveId != null) && (saveId.Length > 0))
			{
				id = saveId;
			}

			String statusElfina = GetNodeValue(root, "//StatusElfina");
			// StatusElfina holds the OstatniaAkcjaOpis label. AkcjaZOpisu maps it back, and a
			// missing or unknown label becomes Utworzona. This assigns the field directly, so no
			// event fires and no timestamp is taken.
			ostatnia_akcja = AkcjaZOpisu(statusElfina);

			
			String daneJPKDoWysyki = GetNodeValue(root, "//DaneJPKDoWysylki"); 
			if ((daneJPKDoWysyki != null) && (daneJPKDoWysyki.Length > 0))
			{
				encrypted_jpk_content_txt = GetNodeValue(root, "//DaneJPKDoWysylki");
			}

			daneJPKDoWysyki = GetNodeValue(root, "//InitUploadSigned"); 
			if ((daneJPKDoWysyki != null) && (daneJPKDoWysyki.Length > 0))
			{
				init_upload_txt_signed = GetNodeValue(root, "//InitUploadSigned");
			}

			daneJPKDoWysyki = GetNodeValue(root, "//InitUploadResponse"); 
			if ((daneJPKDoWysyki != null) && (daneJPKDoWysyki.Length > 0))
			{
				// Throws XmlException if the stored text is not well-formed.
				init_upload_xml_response.LoadXml(GetNodeValue(root, "//InitUploadResponse"));
			}

			// History is replaced only when a Wysylki node exists; otherwise the list created by
			// the constructor is kept.
			XmlNode historiaWysylek = root.SelectSingleNode("//Wysylki");
			if (historiaWysylek != null)
			{
                wysylki = new ArrayList();
				ostatnia_wysylka = null;
				// The union returns Testowa and Robocza children in document order, and the
				// element name decides robocza.
				XmlNodeList historyItems = historiaWysylek.SelectNodes("Testowa | Robocza");
				foreach (XmlNode wysylkaNode in historyItems)
				{
					String numerReferencyjny = GetNodeValue(wysylkaNode, "NumerReferencyjny");
					String statusOpis = GetNodeValue(wysylkaNode, "StatusOpis");
					String statusNumer = GetNodeValue(wysylkaNode, "StatusNumer");					
					Boolean robocza = (wysylkaNode.Name == "Robocza");
					
					String upo = GetNodeValue(wysylkaNode, "UPO");
					String dataWysylki = GetNodeValue(wysylkaNode, "DataWysyłki");
                    String upoStatusOpis = GetNodeValue(wysylkaNode, "StatusUpoOpis");
                    String upoStatusNumer = GetNodeValue(wysylkaNode, "StatusUpoNumer");
					Wysylka wysylka = new Wysylka(numerReferencyjny, statusOpis, statusNumer, robocza, upo, dataWysylki, upoStatusOpis, upoStatusNumer);
                    wysylki.Add(wysylka);
					if (ostatnia_wysylka == null)
					{
						ostatnia_wysylka = wysylka;
					}
					else
					{
						// Compares the DateFromUpo strings as text, not as dates. On a tie the
						// earlier entry stays the latest send.
						if (wysylka.DateFromUpo.CompareTo(ostatnia_wysylka.DateFromUpo) > 0)
						{
							ostatnia_wysylka = wysylka;
						}
					}
				}
			}
        }
		#endregion

		
		/// <summary>
		/// Always returns true. Setting Ostatnia_akcja stamps the time and raises ActionEvent.
		/// </summary>
		public virtual Boolean CreateEncryptedJPK(byte[] encrypted_jpk_content) 
		{
            encrypted_jpk_content_txt = Convert.ToBase64String(encrypted_jpk_content);
            Ostatnia_akcja = Action.Zweryfikowana;
            return true;
		}

        public byte[] EncryptedJPKContentBytes
		{
			get {
				// Throws if no encrypted content has been set or loaded yet.
				return Convert.FromBase64String(encrypted_jpk_content_txt);
			}
		}

		
		public virtual Boolean CreateInitUpload(XmlDocument init_upload_xml) 
		{
            this.init_upload_xml = init_upload_xml;
            Ostatnia_akcja = Action.Zweryfikowana;
            return true;
		}
		
		public XmlDocument InitUploadXML 
		{
			get { return this.init_upload_xml; }
		}

		public virtual Boolean Sign(string init_upload_txt_signed) 
		{
            this.init_upload_txt_signed = init_upload_txt_signed;
            Ostatnia_akcja = Action.Podpisana;
            return true;			
		}

		public string InitUploadTxtSigned 
		{
			get { return this.init_upload_txt_signed; }
		}


		/// <summary>
		/// Appends a new Wysylka and makes it the latest send, even when the reply is treated as an
		/// error. Returns false only when both Code and Message are non-empty; for example, Code ""
		/// with Message "" returns true.
		/// </summary>
		public virtual Boolean InitUploadSigned(XmlDocument init_upload_xml_response) 
		{
            send_status = "";
            send_status_opis = "";
            this.init_upload_xml_response = init_upload_xml_response;
            string reference_number = processor.GetElementText(init_upload_xml_response, "ReferenceNumber");
            send_status = processor.GetElementText(init_upload_xml_response, "Code");
            send_status_opis = processor.GetElementText(init_upload_xml_response, "Message");
			ostatnia_wysylka = new Wysylka(reference_number, send_status_opis, send_status, Tryb_roboczy);
			wysylki.Add(ostatnia_wysylka);
            if (send_status != "" && send_status_opis != "")
			{
				return false;
			}
            return true;
		}

		public XmlDocument InitUploadXMLResponse 
		{
			get { return this.init_upload_xml_response; }
		}

		/// <summary>
		/// A non-null response is treated as a failure: its Code and Message go into the latest
		/// send and false is returned. A null response means success and returns true. A latest
		/// send must already exist.
		/// </summary>
		public virtual Boolean PutBlob(XmlDocument put_blob_xml_response) 
		{
			this.put_blob_xml_response = put_blob_xml_response;
			processor.GetElementText(init_upload_xml_response, "ReferenceNumber");
            if (put_blob_xml_response != null)
            {
                send_status = processor.GetElementText(put_blob_xml_response, "Code");
                send_status_opis = processor.GetElementText(put_blob_xml_response, "Message");
				ostatnia_wysylka.status_nr = send_status;
				ostatnia_wysylka.status_opis = send_status_opis;
                return false;
            }
            else
            {
                return true;
            }
		}

		public virtual Boolean FinishUpload(XmlDocument finish_upload_xml_response)
		{
            this.finish_upload_xml_response = finish_upload_xml_response;
			
            // Any non-empty text in the response counts as an error, with Message becoming the
            // status and Errors the description. Empty text counts as success: a fixed "201"
            // status is recorded, the action becomes Wyslana, and the send is logged.
            if (!finish_upload_xml_response.InnerText.Equals(""))
            {
				send_status = processor.GetElementText(finish_upload_xml_response, "Message");
				send_status_opis = processor.GetElementText(finish_upload_xml_response, "Errors");
				ostatnia_wysylka.status_nr = send_status;
				ostatnia_wysylka.status_opis = send_status_opis;
				return false;
            }
            else
            {
				send_status = "201";
                send_status_opis = "Poprawnie przesłano plik do przestrzeni Azure";
				ostatnia_wysylka.status_nr = send_status;
				ostatnia_wysylka.status_opis = send_status_opis;

                Ostatnia_akcja = Action.Wyslana;
				LogSentAction();
				return true;
            }
		}

		/// <summary>
		/// Copies Upo, Code and Description into the latest send's UPO fields. It succeeds only
		/// when the trimmed Code is "200", and then marks PobraneUPO. The send is logged either
		/// way.
		/// </summary>
		public virtual Boolean Status(XmlDocument status_xml_response)
		{
            send_status = "";
            send_status_opis = "";
            this.status_xml_response = status_xml_response;
            string upo = processor.GetElementText(status_xml_response, "Upo");
			
			send_status = processor.GetElementText(status_xml_response, "Code");
			send_status_opis = processor.GetElementText(status_xml_response, "Description");
			ostatnia_wysylka.Upo = upo;
			ostatnia_wysylka.status_upo_nr = send_status;
			ostatnia_wysylka.status_upo_opis = send_status_opis;
			Boolean result = (send_status.Trim() == "200");
			if (result)
			{
                Ostatnia_akcja = Action.PobraneUPO;			
			}
			LogSentAction();
            return result;

		}

		public string Cel_zlozenia
		{
			get { return this.cel_zlozenia; }
			set { this.cel_zlozenia = value; }
		}

		public bool Tryb_roboczy
		{
			get
			{
				return this.tryb_roboczy;
			}
			set
			{				
				// Raises ActionEvent even when the value does not change.
				this.tryb_roboczy = value;
				if (actionHandler != null)
				{
					actionHandler(this);
				}
			}
		}

		public Wysylka Ostatnia_wysylka
		{
			get
			{
				return this.ostatnia_wysylka;
			}
		}

		public Action Ostatnia_akcja
		{
			get
			{
				return this.ostatnia_akcja;
			}

            set
            {
				this.ostatnia_akcja = value;
				data_kontekstowa = DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
				if (actionHandler != null)
				{
					actionHandler(this);
				}
            }
		}

		/// <summary>
		/// Produces the label Save writes to StatusElfina. AkcjaZOpisu maps each of these five
		/// labels back to the same action; any other value falls back to the enum name.
		/// </summary>
		public String OstatniaAkcjaOpis
		{
			get
			{
				switch (ostatnia_akcja)
				{
					case Action.PobraneUPO:
						return "Złożony";
					case Action.Wyslana:
						return "Przetwarzany";
					case Action.Podpisana:
						return "Podpisany";
					case Action.Zweryfikowana:
						return "Zweryfikowany";
					case Action.Utworzona:
						return "Utworzony";
				}
				return ostatnia_akcja.ToString();
			}
		}

		public string Upo
		{
			get
			{
				if ((ostatnia_wysylka != null) && (ostatnia_wysylka.Upo != null))
				{
					return ostatnia_wysylka.Upo;
				}
				return "";
			}
		}

		public string DataKontekstowa
		{
			get
			{
				if (ostatnia_wysylka == null)
				{
					return data_kontekstowa;
				}
				else
				{
					// Once any send exists, its DateFromUpo takes precedence over the local
					// timestamp.
					return ostatnia_wysylka.DateFromUpo;
				}
			}
		}


        public bool UkryjTestowy
        {
            get
            {
                return ukryj_testowy;
            }
        }
		/// <summary>
		/// Accepts the OstatniaAkcjaOpis labels plus the alternate names "Wyslany" and
		/// "PobraneUPO". Anything else, including "Utworzony" and "", yields Utworzona.
		/// </summary>
		protected Action AkcjaZOpisu(String str)
		{
			
			Action akcja = Action.Utworzona;
			switch (str)
			{
			case "Zweryfikowany":
				akcja = Action.Zweryfikowana;
				break;
			case "Podpisany":
				akcja = Action.Podpisana;
				break;
			case "Wyslany":
				akcja = Action.Wyslana;
				break;
			case "Przetwarzany":
				akcja = Action.Wyslana;
				break;
			case "PobraneUPO":
				akcja = Action.PobraneUPO;
				break;
			case "Złożony":
				akcja = Action.PobraneUPO;
				break;
			}
			return akcja;
		}

        public String GetUpoValJPK()
        {
			// Returns null when there is no send, no UPO, or the trimmed UPO text fails to parse;
			// parse errors are swallowed.
			String upoValTxt = null;
			string upo = null;
			if (Ostatnia_wysylka != null)
			{
				upo = Ostatnia_wysylka.Upo;
			}
            if (upo != null)
            {
                /* oczyszczenie zbędnych znaków*/

                XmlDocument UpoValJPK = new XmlDocument();
                try
                {
                    UpoValJPK.LoadXml(upo.Trim());
                    upoValTxt = UpoValJPK.InnerXml;
                }
                catch (Exception ex)
                {
                    string wi = ex.Message;
                }
            }
            return upoValTxt;
        }

		/// <summary>
		/// Writes one line per call to wysylki.log in the application folder, in append mode and
		/// UTF-8. Errors are shown in a message box instead of being thrown, so the callers' return
		/// values are unaffected.
		/// </summary>
		protected virtual void LogSentAction()
		{
			try
			{
				XmlDocument wysylkaDoc = new XmlDocument();
				XmlNode wysylkaNode = ostatnia_wysylka.XmlAppendChild(wysylkaDoc);
				XmlAttribute attrib = wysylkaDoc.CreateAttribute("id");
				attrib.Value = id;
				wysylkaNode.Attributes.Append(attrib);
				attrib = wysylkaDoc.CreateAttribute("decl");
				// decl is the name up to the second underscore: "A_B_C.xml" gives firstindex 1,
				// indexOfSysId 3 and decl "A_B". With fewer than two underscores Substring throws,
				// which ends in the message box.
				int firstindex = JPK_name.IndexOf('_');
				int indexOfSysId = JPK_name.IndexOf('_', firstindex + 1);
				attrib.Value = JPK_name.Substring(0, indexOfSysId) /*Kod systemowy*/;
				wysylkaNode.Attributes.Append(attrib);
				attrib = wysylkaDoc.CreateAttribute("filename");
				attrib.Value = JPK_name;
				wysylkaNode.Attributes.Append(attrib);

				string s = wysylkaNode.OuterXml;
				StreamWriter file = new StreamWriter(
					Path.Combine(Application.StartupPath, "wysylki.log"), true, Encoding.UTF8);
				file.WriteLine(s);
				file.Close();
			}
			catch (Exception ex)
			{
				MessageBox.Show("Wystąpił nieoczekiwany błąd przy próbie zapisu do pliku.\nTreść:" + ex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		#region inneFunKCJE
		public static void AddNodeValue(XmlNode node, string name, string value)
		{
			// InnerText escapes markup, which is why whole XML payloads are stored as plain text
			// nodes.
			XmlElement element = node.OwnerDocument.CreateElement(name);
			element.InnerText = value;
			node.AppendChild(element);
		}
		/// <summary>
		/// Reads from JPK_content_xml. Like the two overloads below, it returns "" for a missing
		/// node and for the literal text "(null)".
		/// </summary>
		private string GetNodeValue(string xpath)
		{

			XmlNode node = JPK_content_xml.SelectSingleNode(xpath);
			if (node != null)
			{
				string response = node.InnerText;
				if (response == "(null)")
				{
					response = "";
				}
				return response;
			}
			else
			{
				return "";
			}
		}

		private static string GetNodeValue(XmlNode node, string xpath)
		{

			XmlNode nodeVal = node.SelectSingleNode(xpath);
			if (nodeVal != null)
			{
				string response = nodeVal.InnerText;
				if (response == "(null)")
				{
					response = "";
				}
				return response;
			}
			else
			{
				return "";
			}
		}

		public string GetNodeValue(XmlDocument xmlDoc, string xpath)
		{

			XmlNode node = xmlDoc.SelectSingleNode(xpath);
			if (node != null)
			{
				string response = node.InnerText;
				if (response == "(null)")
				{
					response = "";
				}
				return response;
			}
			else
			{
				return "";
			}
		}

		/// <summary>
		/// Odczytuje wartość atrybutu z node
		/// </summary>
		/// <param name="node">Dokument xml lub node</param>
		/// <param name="xpath">ścieżka xpath node'a z którego chcemy pobrać atrybut, jeżeli null pobiera z node</param>
		/// <param name="attrName">Nazwa atrybutu</param>
		/// <returns>Zwraca wartość atrybutu</returns>
		private static string GetAttrValue(XmlNode node, string xpath, string attrName)
		{
			XmlNode anode;
			if (xpath == null) anode = node;
			else anode = node.SelectSingleNode(xpath);
			// Returns "" rather than null, so the callers' Length checks handle a missing
			// attribute. Attributes is null on non-element nodes such as a document, so the
			// resolved node must be an element.
			if (anode != null)
			{
				XmlAttribute attribute = anode.Attributes[attrName];
				if (attribute != null)
				{
					return attribute.Value;
				}
			}
			return "";
		}


		#endregion
	}

}
