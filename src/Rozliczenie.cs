/*
 * A settlement read either from the database by id (view vRozliczenia) or from an XML string with
 * an optional earlier save document. The parsed settlement XML supplies the period text and the
 * person. One feeder slot is built per decldata, and "all" or entries without a formularz var are
 * left null. The save properties rebuild the Edeklaracje document from the feeders on every read.
 * CreateAll runs each feeder's processor, and GetUpoVal reads a value from the UPO of a feeder's
 * last submission.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Collections;
using System.Xml;

using System.Windows.Forms;


namespace Paka{
    public class Rozliczenie: IRozliczenie{
        private string xmlStr;
		/// <summary>
		/// xmlDoc holds the parsed settlement. xmlSave holds the Edeklaracje document filled by the
		/// feeders.
		/// </summary>
		private XmlDocument xmlDoc, xmlSave;
		/// <summary>
		/// Set as a side effect of GetDates from the fRok var.
		/// </summary>
		public string fYear;

		public override string XmlString{
			get{ return xmlStr; }
		}

		/// <summary>
		/// RemoveAll also strips attributes, so the Id attribute is re-added fresh rather than
		/// duplicated. Needs feeders to be non-null.
		/// </summary>
		public string XmlSaveStr{
			get
			{
				// umieszczamy dane w XmlSave
				XmlNode  root = xmlSave.SelectSingleNode("Edeklaracje");
				root.RemoveAll();
				XmlAttribute attr = xmlSave.CreateAttribute("Id");
				attr.Value = id;
				xmlSave.DocumentElement.Attributes.Append(attr);
				foreach (JupiterFeeder f in feeders)
					if (f != null)
						f.Save (xmlSave);
				return xmlSave.OuterXml;
			}
		}

		/// <summary>
		/// Returns the live root element. The next read of either save property clears and refills
		/// it.
		/// </summary>
		public XmlElement XmlSaveElement{
			get
			{
				// umieszczamy dane w XmlSave
				XmlNode  root = xmlSave.SelectSingleNode("Edeklaracje");
				root.RemoveAll();
				XmlAttribute attr = xmlSave.CreateAttribute("Id");
				attr.Value = id;
				xmlSave.DocumentElement.Attributes.Append(attr);
				foreach (JupiterFeeder f in feeders)
					if (f != null)
						f.Save (xmlSave);
				return xmlSave.DocumentElement;
			}
		}

		string GetAttrValue(string xpath, string attrName){
			XmlNode n = xmlDoc.SelectSingleNode(xpath);
			if (n != null) {
				XmlAttribute attr = n.Attributes [attrName];
				if (attr != null)
					return attr.Value;
			}
			return "";
		}

		string GetNodeValue(string xpath){
			XmlNode n = xmlDoc.SelectSingleNode(xpath);
			if (n != null) {
				string val = n.InnerText;
				// The literal text "(null)" is treated as empty, just like a missing node.
				if (val == "(null)")
					val = "";
				return val;
			}
			return "";
		}

		/// <summary>
		/// Tries the taxpayer fields first, chosen by type NOF or OF. It then falls back to the
		/// payer's first and last name, then to the payer's name. An OF taxpayer with both names
		/// empty yields " ", which the Trim check catches.
		/// </summary>
		void GetPerson(){
			// uwaga, odczytujemy dane podatnika z deklaracji (all/var[@name='fPodatnik_Rodzaj']), nie ze zmiennej (all/var[@name='Podatnik_Rodzaj'])
			string podRodzaj = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPodatnik_Rodzaj']");
			if (podRodzaj == "NOF") { // np EWP-G5
				person = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPodatnik_Nazwa']");
			}
			if (podRodzaj == "OF") { // np EWP-G3
				person = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPodatnik_Imie']") 
					+ " " + GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPodatnik_Nazwisko']");
			}
			if (person == null || person == "" || person.Trim() == "")	// zabezpieczenie
				person = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPlatnik_Imie']") 
					+ " " + GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPlatnik_Nazwisko']");
			if (person == null || person == "" || person.Trim() == "")	// zabezpieczenie nr 2
				person = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fPlatnik_Nazwa']");
		}

		void SetValues(){
			// ustawiamy okres rozliczeniowy, dostępny jako publiczny ciąg znaków dates
			dates = GetDates ();
			GetPerson ();
		}

		/// <summary>
		/// Reuses an existing document. LoadXml replaces its content with an empty Edeklaracje
		/// root.
		/// </summary>
		void InitSave(){
			if (xmlSave == null)
				xmlSave = new XmlDocument ();
			xmlSave.LoadXml ("<Edeklaracje></Edeklaracje>");	// będziemy zapisywac jako tytuł xml definicji deklaracji.
		}

        /// <summary>
        /// Database constructor. If several rows come back, the last row's name and data win, and
        /// every row with a non-null id_edeklaracji adds one saved declaration id.
        /// </summary>
        public Rozliczenie(string id_rozliczenia, SqlConnection conn){
			id = id_rozliczenia;
            name = "??";
			xmlDoc = new XmlDocument ();
			xmlStr = "";
			ArrayList id_deklar_arr = new ArrayList();	// tworzone w pętli na podstawie wyników z tabeli deklar
			bool isSaved = false;
			string query = "select nazwa, dane, id_edeklaracji from vRozliczenia where id=@id";	// teoretycznie może zwracać kilka wierszy, ale nie chce mi się sprawdzać
			SqlCommand command = new SqlCommand(query, conn );
			// A null id is sent as DBNull.
			command.Parameters.AddWithValue ("@id", (object)id ?? DBNull.Value);
			SqlDataReader reader = null;
			try{
				reader = command.ExecuteReader();
				while(reader.Read()){ name = reader.GetString(0);	xmlStr = reader.GetString(1);
					if (!reader.IsDBNull (2)) {
						isSaved = true; 
						id_deklar_arr.Add (reader.GetInt32 (2).ToString ());
					}
				}
				// No matching row leaves xmlStr empty, which is turned into an exception so the
				// catch below reports it.
				if (xmlStr == "")
					throw new Exception ("Nie znaleziono rozliczenia o id " + id);
			}
			catch (Exception ex){
				string msg = "Przechwycono wyjątek " + ex.GetType ().ToString () + " o treści:\n" + ex.Message;
				System.Windows.Forms.MessageBox.Show (msg, "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Error);
				// A query error or a missing settlement is shown and passed on to the caller, so no
				// half-built object is returned.
				throw;
			}
			finally{
				if (reader != null && !reader.IsClosed)
					reader.Close();
			}

			InitSave ();
			xmlDoc.LoadXml (xmlStr);
			SetValues ();

			// Saved declarations: each DbFeeder is read from the database, bound to the decldata
			// named by its id_edekl, and then initialised in that order.
			if (isSaved) {	// deklaracje zapisane w bazie
				feeders = new DbFeeder[id_deklar_arr.Count];
				for (int i = 0; i < id_deklar_arr.Count; i++) {
					feeders [i] = new DbFeeder (conn, id_deklar_arr [i].ToString(), this);
					((DbFeeder)(feeders[i])).WczytajZBazy();
					feeders [i].declNode = GetDecldataNode (feeders[i]);
					feeders [i].Init ();
				}
			}
			else { // deklaracje nie zapisane w bazie, odczyt z  obiektu xmlDoc
				// Unsaved path: one slot per decldata. Only named entries carrying a formularz var
				// get a feeder.
				XmlNodeList children = xmlDoc.SelectNodes ("rozl/rozldecldata/decldata");
				if (children.Count > 0) {	// ostatnia decldata w rozlclioczeniu ma name "all", w feederze ustawiamy na null
					feeders = new DbFeeder[children.Count];
					for (int i = 0; i < children.Count; i++) {
						XmlAttribute attrName = children [i].Attributes ["name"];
						string id_edekl = "unknown";
						if (attrName != null)
							id_edekl = attrName.Value;
						else
							System.Windows.Forms.MessageBox.Show ("Brak atrybutu 'name' w deklaracji nr " + i.ToString ());
						if (id_edekl == "all")
							feeders [i] = null;
						else if (children [i].SelectSingleNode ("var[@name='formularz']") != null)
							feeders [i] = new DbFeeder (conn, children [i], this);
						else
							feeders [i] = null;
					}
				}
			}
        }

		/// <summary>
		/// File constructor. The name keeps only the file-name part of rzlname. Without an earlier
		/// save, a tick-based id is generated and an empty save document is created.
		/// </summary>
		public Rozliczenie(string xmlstr, string rzlname, string oldsave){
			xmlStr = xmlstr;
			name = Path.GetFileName (rzlname);
			xmlDoc = new XmlDocument ();
			xmlDoc.LoadXml (xmlStr);
			xmlSave = new XmlDocument ();
			if (oldsave != null && oldsave.Length > 0)
				xmlSave.LoadXml (oldsave);
			else {
				id = DateTime.Now.Ticks.ToString ();
				InitSave ();
			}
			Init ();
		}
		/// <summary>
		/// Gets the decldata matching the id of the feeder.
		/// </summary>
		/// <returns>The decldata node.</returns>
		/// <param name="feed">Feed.</param>
		XmlNode GetDecldataNode(JupiterFeeder feed){
			string id = feed.id_edekl;
			XmlNode n = xmlDoc.SelectSingleNode ("rozl/rozldecldata/decldata[@name='" + id + "']");
			if (n == null)
				System.Windows.Forms.MessageBox.Show ("Brak noda rozl/rozldecldata/decldata[@name='" + id + "']");
			return n;
		}

        /// <summary>
        /// Returns true when the wizard queue contains the End page, and also when no settlement
        /// XML is loaded.
        /// </summary>
        public bool IsReady(){
			if (xmlDoc != null) {
				XmlNode n = xmlDoc.SelectSingleNode("rozl/wizpgqueue/pgref[@name='End']");
				if (n == null) {
					MessageBox.Show ("Rozliczenie nie zostało dokończone - najpierw wypełnij je/ dojdź do ostatniej planszy.", "Rozliczenie");
					return false;
				}
			}
			return true;
		}
			
		/// <summary>
		/// Missing vars come back as "", so the static GetDates falls through to later options,
		/// though an empty year still adds a space.
		/// </summary>
		string GetDates(){
			string mies, rok, kwart, dataOD, dataDO, data, rodzaj;
			mies = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fMiesiac']");
			rok = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fRok']");
			fYear = rok;
			kwart = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fKwartal']");
			dataOD = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fDataOD']");
			dataDO = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fDataDO']");
			data = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fData']");
			rodzaj = GetNodeValue("rozl/rozldecldata/decldata[@name='all']/var[@name='fOkres_Rodzaj']");
			return GetDates (mies, rok, kwart, dataOD, dataDO, data, rodzaj);
		}

		/// <summary>
		/// The settlement id comes from the save document's Id attribute or from fresh ticks. Each
		/// feeder id is that id followed by the slot index, for example "123" and index 2 give
		/// "1232". Earlier data is found by matching Edeklaracja kod against the decldata name.
		/// </summary>
		void Init(){
			SetValues ();
			// decldata o nazwie "all" pomijamy
			XmlNodeList children = xmlDoc.SelectNodes("rozl/rozldecldata/decldata");
			if (children.Count > 0) {
				XmlNode root = xmlSave.SelectSingleNode ("Edeklaracje");
				if (root != null) {
					XmlAttribute attr = root.Attributes ["Id"];
					if (attr != null)
						id = attr.Value;
					else
						id = DateTime.Now.Ticks.ToString ();
				}
				feeders = new JupiterFeeder[children.Count];
				for (int i = 0; i < children.Count; i++) {
					XmlAttribute attrName = children[i].Attributes["name"];
					string id_edekl = "unknown";
					XmlNode nn = null;
					if (attrName != null) {
						id_edekl = attrName.Value;
						nn = xmlSave.SelectSingleNode ("/Edeklaracje/Edeklaracja[@kod='" + id_edekl + "']");
					}
					else
						System.Windows.Forms.MessageBox.Show("Brak atrybutu 'name' w deklaracji nr " + i.ToString());
					if (id_edekl =="all")
						feeders[i] = null;
					else if (children [i].SelectSingleNode ("var[@name='formularz']") != null) {
						feeders [i] = new JupiterFeeder (id + i.ToString (), children [i], this);
						if (nn != null) // załadujemy dane
							feeders [i].Load (nn);
					} else
						feeders [i] = null;
				}
			}
		}


		/// <summary>
		/// Feeders without an xslt are dropped from the array and their names collected. The first
		/// processor failure returns false at once. Example: three feeders, one without xslt and
		/// two succeeding, shows the missing-form message and returns true.
		/// </summary>
		public bool CreateAll(){
			bool ok = true;
			int num = 0;	// ile deklaracji udało się wygenerować
			string unknown = "";	// nazwy tych, które nie zostały wygenerowane
			if (feeders != null) {
				for (int i = 0; i < feeders.Length; i++) {
					JupiterFeeder f = feeders [i];
					if (f != null) {
						if (f.xslt == null || f.xslt.Length == 0) { // brak obsługi deklaracji - usuwamy.
							if (unknown.Length > 0)
								unknown += ", ";
							unknown += f.nazwa;
							feeders [i] = null;
							continue;
						}
						if (!f.Processor.UtworzEdeklaracje ()) {
							ok = false;
							System.Windows.Forms.MessageBox.Show ("Wystąpił błąd podczas przetwarzania danych deklaracji.");
							return false;
						}
						num++;
					}
				}
			}
			if (!ok)
				System.Windows.Forms.MessageBox.Show ("Wystąpił błąd podczas przetwarzania danych deklaracji.");
			if(unknown.Length > 0){
				System.Windows.Forms.MessageBox.Show ("Brak obsługi formularza e-deklaracji: " + unknown 
					+ ".\nSprawdź, czy nie ukazała się nowsza wersja programu lub skontaktuj się z serwisem.");
				if (num == 0)	// jeśli nie udało się wygenerować  e-ewidencji dla żadnej deklaracji
					return false;
			}
			// Covers an empty or null feeder array, where no declaration was attempted at all.
			if (num == 0){	// nie ma pliku lub xml jest nieprawidłowy
				System.Windows.Forms.MessageBox.Show ("Brak obsługi formularza e-deklaracji.\nSprawdź, czy nie ukazała się nowsza wersja programu lub skontaktuj się z serwisem.");
				return false;
			}
			return ok;
		}
			
		/// <summary>
		/// With iddekl, only the feeder with that id_edekl is used, and null is returned if it has
		/// no last submission. Without iddekl, the first feeder with a submission is used.
		/// "DataWystawienia" maps to the xades:SigningTime element. Any parse error or missing
		/// element leaves the result null.
		/// </summary>
		public string GetUpoVal(string iddekl, string tagname){
			string ret = null;
			// najpierw szukamy feedera
			string upo = null;
			foreach (JupiterFeeder f in feeders) {
				if (f != null){
					if (iddekl != null && iddekl == f.id_edekl) {
						if (f.Ostatnia_wysylka == null)
							return upo;
						upo = f.Ostatnia_wysylka.Upo;
						break;
					}
					if (iddekl == null && f.Ostatnia_wysylka != null) {
						upo = f.Ostatnia_wysylka.Upo;
						break;
					}
				}
			}
			if (upo != null) {
				XmlDocument x = new XmlDocument ();
				try{
					x.LoadXml (upo.Trim());
					if(tagname == "DataWystawienia")
						ret = x.GetElementsByTagName ("xades:SigningTime").Item(0).InnerText;
					else
						ret = x.GetElementsByTagName (tagname).Item(0).InnerText;
				}catch(Exception ex){
					string mess = ex.Message;
				}
			}
			return ret;
		}
    }
}
