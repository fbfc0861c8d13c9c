/*
 * Wraps one declaration node taken from an XML definition and tracks it from creation through
 * signing or authorization, sending and receipt retrieval. Init reads the form name, period,
 * taxpayer, correction flag and authorization flag from named var children of that node. Utworz,
 * Podpisz, Autoryzuj, Wyslij and PobierzUPO update the stored payloads and the last action, and
 * setting the last action or the working mode through their properties raises ActionEvent. Load
 * and Save round-trip the state through an Edeklaracja element. Wyslij must run before PobierzUPO,
 * which writes into the most recent send, and both append a line to wysylki.log.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Text;

namespace Paka
{
    public class JupiterFeeder
    {
        /// <summary>
        /// The constructor copies this into each new instance's working mode, so changing it
        /// affects only instances created afterwards.
        /// </summary>
        public static bool trybDomyslny = true;
        public static bool ukryj_testowy = false;


        /// <summary>
        /// Raised with this instance when Tryb_roboczy or Ostatnia_akcja is set through its
        /// property. No handler can be attached yet while the constructor runs.
        /// </summary>
        public event ActionHandler ActionEvent = null;

        protected bool tryb_roboczy;
        public bool JestKorekta
        {
            get
            {

                // Init sets charakter to "korekta" only when fCel_zlozenia is "2"; every other
                // value gives "pierwotne".
                return charakter == "korekta";
            }
        }
        public string id_edekl;
        public string xslt;
        public string nazwa;
        public string okres;
        public string fRok;
        public string podatnik;

        public string charakter;
        public string fPrzyczyna_korekty;
        protected string id;
        public string data_utworzenia;
        /// <summary>
        /// dane holds the created content and daneDoWysylki its signed or authorized form;
        /// DaneDoWysylki falls back to dane while the latter is empty.
        /// </summary>
        protected string dane;
        protected string daneDoWysylki;
        public bool podpis_cyfrowy;
        /// <summary>
        /// Refreshed on every Ostatnia_akcja assignment and replaced by DataUtworzenia on Load;
        /// Utworz copies it into data_utworzenia.
        /// </summary>
        protected string data_kontekstowa;
        public bool autoryzacja;

        /// <summary>
        /// Sends in load or send order; ostatnia_wysylka always points at one of these entries or
        /// is null.
        /// </summary>
        protected ArrayList wysylki;
        protected Wysylka ostatnia_wysylka = null;

        private EdProcessor processor = null;
        public XmlNode declNode;

        public JupiterFeeder(string uniqueid, XmlNode node, IRozliczenie parent)
        {
            id = uniqueid;
            wysylki = new ArrayList();
            declNode = node;
            this.parent = parent;
            this.id_edekl = "";
            this.xslt = "";
            this.nazwa = "";
            this.okres = "";
            this.podpis_cyfrowy = false;
            // The quoted separators make '-' and ':' literal rather than the culture's separators,
            // so the text keeps a fixed layout that RokBiezacy slices by position.
            this.data_kontekstowa = DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
            this.Tryb_roboczy = JupiterFeeder.trybDomyslny;
            this.podatnik = "";
            // Init reads declNode, so it must be assigned above this call.
            Init();
        }


        public bool UkryjTestowy
        {
            get { return ukryj_testowy; }
        }

        public string RokBiezacy
        {
            // Takes the first four characters, the year, from the fixed yyyy-MM-dd layout set in
            // the constructor or by Ostatnia_akcja.
            get { return data_kontekstowa.Substring(0, 4); }
        }

        public string DataKontekstowa
        {
            get
            {
                // Once a send exists, its receipt date replaces the local timestamp as the context
                // date.
                if (ostatnia_wysylka == null)
                    return data_kontekstowa;
                else
                    return ostatnia_wysylka.DateFromUpo;
            }
        }
        public bool Tryb_roboczy
        {
            get { return tryb_roboczy; }
            set 
            { 
                tryb_roboczy = value;
                if (ActionEvent != null)
                    ActionEvent(this);
            }
        }

        public Wysylka Ostatnia_wysylka
        {
            get { return ostatnia_wysylka; }
        }

        public bool IsBulk()
        {
            return id_edekl == "BULK";
        }

        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public EdProcessor Processor
        {
            get
            {
                if (processor == null)
                    processor = new EdProcessor(this);

                return processor;
            }
        }

        public string Numer_referencyjny_wysylki
        {
            get
            {
                if (ostatnia_wysylka == null)
                    return null;
                else
                    return ostatnia_wysylka.numer_referencyjny;
            }
        }

        protected Action ostatnia_akcja;

        public Action Ostatnia_akcja
        {
            get { return ostatnia_akcja; }
            set
            {
                ostatnia_akcja = value;
                data_kontekstowa = DateTime.Now.ToString("yyyy'-'MM'-'dd HH':'mm':'ss");
                if (ActionEvent != null)
                    ActionEvent(this);
            }
        }

        /// <summary>
        /// Save writes this text, and AkcjaZOpisu accepts both these display words and the enum
        /// names, so the status survives a save and load.
        /// </summary>
        public string OstatniaAkcjaOpis
        {
            get
            {
                switch (ostatnia_akcja)
                {
                    case Action.PobraneUPO:
                        return "Złożona";
                    case Action.Wyslana:
                        return "Przetwarzana";
                    default:
                        return ostatnia_akcja.ToString();
                }
            }
        }

        /// <summary>
        /// Any unrecognised string, including the empty string GetNodeValue returns for a missing
        /// node, maps to Action.Nowa.
        /// </summary>
        protected Action AkcjaZOpisu(string str)
        {
            Action akcja = Action.Nowa;

            switch (str)
            {
                case "Utworzona":
                    akcja = Action.Utworzona;
                    break;
                case "Podpisana":
                    akcja = Action.Podpisana;
                    break;
                case "Autoryzowana":
                    akcja = Action.Autoryzowana;
                    break;
                case "Wyslana":
                    akcja = Action.Wyslana;
                    break;
                case "Przetwarzana":
                    akcja = Action.Wyslana;
                    break;
                case "PobraneUPO":
                    akcja = Action.PobraneUPO;
                    break;
                case "Złożona":
                    akcja = Action.PobraneUPO;
                    break;
            }

            return akcja;
        }


        protected IRozliczenie parent = null;

        protected IRozliczenie Parent
        {
            get { return this.parent; }
        }


        /// <summary>
        /// With a null xpath the attribute is read from node itself. A missing node or attribute
        /// yields "" rather than null, which lets Load call Equals on the result directly.
        /// </summary>
        private static string GetAttrValue(XmlNode node, string xpath, string attrName)
        {
            XmlNode sn;
            if (xpath == null)
                sn = node;
            else
                sn = node.SelectSingleNode(xpath);

            if (sn != null)
            {
                XmlAttribute ss = sn.Attributes[attrName];
                if (ss != null)
                    return ss.Value;
            }
            return "";
        }

        /// <summary>
        /// A missing node and the literal text "(null)" both come back as "".
        /// </summary>
        private static string GetNodeValue(XmlNode node, string xpath)
        {
            XmlNode sn = node.SelectSingleNode(xpath);
            if (sn != null)
            {
                string ss = sn.InnerText;
                if (ss == "(null)") ss = "";
                return ss;
            }
            return "";
        }

        /// <summary>
        /// The element is created by the node's owner document, so node must be a node inside a
        /// document, not the document itself.
        /// </summary>
        public static void AddNodeValue(XmlNode node, string name, string value)
        {
            XmlElement e1 = node.OwnerDocument.CreateElement(name);
            e1.InnerText = value;
            node.AppendChild(e1);
        }

        /// <summary>
        /// Also sets fRok as a side effect. When fRok is empty it falls back to the first four
        /// characters of fData, then of fDataOD; the length check above three keeps Substring(0, 4)
        /// in range.
        /// </summary>
        private string GetOkres()
        {
            string pMiesiac = GetNodeValue(declNode, "var[@name='fMiesiac']");
            fRok = GetNodeValue(declNode, "var[@name='fRok']");
            string pKwartal = GetNodeValue(declNode, "var[@name='fKwartal']");

            string pOD = GetNodeValue(declNode, "var[@name='fDataOD']");
            string pDO = GetNodeValue(declNode, "var[@name='fDataDO']");

            string pData = GetNodeValue(declNode, "var[@name='fData']");
            string pOkres_Rodzaj = GetNodeValue(declNode, "var[@name='fOkres_Rodzaj']");

            string doRet = IRozliczenie.GetDates (pMiesiac, fRok, pKwartal, pOD, pDO, pData, pOkres_Rodzaj);

            if (fRok == null || fRok.Length <= 0)
            {
                if (pData != null && pData.Length > 3)
                    fRok = pData.Substring(0, 4);

                if (fRok == null || fRok.Length <= 0)
                {
                    if (pOD != null && pOD.Length > 3)
                        fRok = pOD.Substring(0, 4);
                }
            }

            return doRet;

        }

        /// <summary>
        /// Falls back step by step: name by taxpayer type, then spouse names for spouse forms, then
        /// payer first and last name, then payer name. Joining two empty parts with a space gives "
        /// ", which is why each check also trims.
        /// </summary>
        private void GetPodatnik()
        {
            podatnik = "";
            string typ = GetNodeValue(declNode, "var[@name='fPodatnik_Rodzaj']");
            if (typ == "NOF")
                podatnik = GetNodeValue(declNode, "var[@name='fPodatnik_Nazwa']");
            if (typ == "OF")
                podatnik = GetNodeValue(declNode, "var[@name='fPodatnik_Imie']") + " " + GetNodeValue(declNode, "var[@name='fPodatnik_Nazwisko']");

            if (podatnik == null || podatnik == "" || podatnik.Trim() == "")
            {
                // Init sets nazwa before calling this; an empty form name is null there.
                if (nazwa != null && nazwa.IndexOf("małżonka") >= 0)
                    podatnik = GetNodeValue(declNode, "var[@name='fMalzonek_Imie']") + " " + GetNodeValue(declNode, "var[@name='fMalzonek_Nazwisko']");

                if (podatnik == null || podatnik == "" || podatnik.Trim() == "")
                {
                    podatnik = GetNodeValue(declNode, "var[@name='fPlatnik_Imie']") + " " + GetNodeValue(declNode, "var[@name='fPlatnik_Nazwisko']");
                    if (podatnik == null || podatnik == "" || podatnik.Trim() == "")
                        podatnik = GetNodeValue(declNode, "var[@name='fPlatnik_Nazwa']");
                }
            }
        }



        public void Init()
        {
            // With no declaration node the constructor defaults stay as they are.
            if (declNode == null)
                return;

            xslt = GetNodeValue(declNode, "var[@name='arkusz_xsl']");
            // The ".xsl" suffix is added only when a sheet name was given, so an absent sheet
            // stays "".
            if (xslt != null && xslt.Length > 0)
                xslt += ".xsl";

            // Taken from the node's own name attribute; the value "BULK" makes IsBulk return true.
            id_edekl = GetAttrValue(declNode, null, "name");
            nazwa = GetNodeValue(declNode, "var[@name='formularz']");

            if (nazwa== null || nazwa.Length == 0)
                nazwa = null;

            okres = GetOkres();
            GetPodatnik();

            string fPow = GetNodeValue(declNode, "var[@name='fCel_zlozenia']");
            if (fPow == "2")
            {
                charakter = "korekta";
                fPrzyczyna_korekty = GetNodeValue(declNode, "var[@name='fPrzyczyna_korekty']");
            }
            else
                charakter = "pierwotne";

            // Only an explicit "0" turns authorization off; a missing value reads as "" and leaves
            // it on.
            string autoryzuj = GetNodeValue(declNode, "var[@name='autoryzacja']");
            if (autoryzuj == "0")
                autoryzacja = false;
            else
                autoryzacja = true;

        }

        public string DaneElfina
        {
            // Needs a non-null parent, as the constructor received it.
            get { return Parent.XmlString; }
        }
        public string DaneDoWysylki
        {
            get
            {
                if (daneDoWysylki == null || daneDoWysylki.Length == 0)
                    return dane;
                return daneDoWysylki;
            }
        }
        public string Dane
        {
            get { return dane; }
        }
        public string Upo
        {
            get
            {
                if (ostatnia_wysylka != null && ostatnia_wysylka.Upo != null)
                    return ostatnia_wysylka.Upo;
                return "";
            }
        }

        public void Load(XmlNode savenode)
        {
            if (savenode == null)
                return;

            string ssTRYB = GetAttrValue(savenode, null, "tryb");
            // Any mode other than "roboczy", including a missing attribute, restores test mode;
            // the property raises ActionEvent.
            Tryb_roboczy = ssTRYB == "roboczy";

            string ssID = GetAttrValue(savenode, null, "Id");
            if (ssID != null && ssID.Length > 0)
                id = ssID;

            string ss = GetNodeValue(savenode, "StatusElfina");
            // Assigned to the field so loading neither refreshes the context date nor raises
            // ActionEvent.
            ostatnia_akcja = AkcjaZOpisu(ss);
            string ssDATA_UTW = GetNodeValue(savenode, "DataUtworzenia");

            if (ssDATA_UTW != null && ssDATA_UTW.Length > 0)
            {
                data_utworzenia = ssDATA_UTW;
                // A restored creation date also becomes the context date used by RokBiezacy until
                // a send or a new action replaces it.
                data_kontekstowa = data_utworzenia;
            }

            dane = GetNodeValue(savenode, "Dane");
            daneDoWysylki = GetNodeValue(savenode, "DaneDoWysylki");

            // Matches the "podpis" value Save writes for signed data; anything else means
            // authorized data.
            podpis_cyfrowy = GetAttrValue(savenode, "DaneDoWysylki", "sposob_autoryzacji").Equals("podpis");

            // Save always writes a Wysylki element; a node without one leaves root null and
            // SelectNodes cannot be called on it.
            XmlNode root = savenode.SelectSingleNode("Wysylki");
            wysylki = new ArrayList();
            ostatnia_wysylka = null;
            // The union returns test and working sends together in document order.
            XmlNodeList list = root.SelectNodes("Testowa | Robocza");

            foreach (XmlNode node in list)
            {
                string snr = GetNodeValue(node, "NumerReferencyjny");

                string opis = GetNodeValue(node, "StatusOpis");
                string numer = GetNodeValue(node, "StatusNumer");

                bool roboczy = false;

                if (node.Name == "Robocza")
                    roboczy = true;

                string upo = GetNodeValue(node, "UPO");
                string data = GetNodeValue(node, "DataWysyłki");
                string upoopis = GetNodeValue(node, "StatusUpoOpis");
                string upostatus = GetNodeValue(node, "StatusUpoNumer");


                Wysylka w = new Wysylka(snr, opis, numer, roboczy, upo, data, upoopis, upostatus);
                wysylki.Add(w);
                // The latest send is chosen by string CompareTo on DateFromUpo; it replaces the
                // current one only when strictly greater, so ties keep the earlier entry.
                if (ostatnia_wysylka == null)
                    ostatnia_wysylka = w;
                else
                    if (w.DateFromUpo.CompareTo(ostatnia_wysylka.DateFromUpo) > 0)
                        ostatnia_wysylka = w;
            }
        }

        public void Save(XmlDocument xmlSave)
        {
            // The new element is appended under xmlSave's DocumentElement at the end, so xmlSave
            // must already have a root element.
            XmlElement root = xmlSave.CreateElement("Edeklaracja");
            XmlAttribute attr = xmlSave.CreateAttribute("kod");
            attr.Value = id_edekl;
            root.Attributes.Append(attr);

            attr = xmlSave.CreateAttribute("tryb");
            if (Tryb_roboczy)
                attr.Value = "roboczy";
            else
                attr.Value = "testowy";
            root.Attributes.Append(attr);

            attr = xmlSave.CreateAttribute("Id");
            attr.Value = id;
            root.Attributes.Append(attr);

            AddNodeValue(root, "StatusElfina", OstatniaAkcjaOpis);
            AddNodeValue(root, "DataUtworzenia", data_utworzenia);
            // Both payload elements are written only when dane is non-empty; Load then reads the
            // missing ones as "".
            if (dane != null && dane.Length > 0)
                AddNodeValue(root, "Dane", dane);

            if (dane != null && dane.Length > 0)
            {
                XmlElement rootDane = root.OwnerDocument.CreateElement("DaneDoWysylki");
                rootDane.InnerText = daneDoWysylki;
                XmlAttribute attr2 = xmlSave.CreateAttribute("sposob_autoryzacji");
                attr2.Value = podpis_cyfrowy ? "podpis" : "dane";
                rootDane.Attributes.Append(attr2);

                root.AppendChild(rootDane);
            }
            // Root - elementy wysylek
            XmlElement rootWys = xmlSave.CreateElement("Wysylki");

            foreach (Wysylka w in wysylki)
            {
                rootWys.AppendChild(w.XmlAppendChild(xmlSave));
            }
            root.AppendChild(rootWys);


            xmlSave.DocumentElement.AppendChild(root);
        }

        /// <summary>
        /// The Ostatnia_akcja setter refreshes data_kontekstowa before the next line copies it, so
        /// the creation date is the moment of this call; swapping the two lines would store the
        /// previous timestamp.
        /// </summary>
        public virtual bool Utworz(string daneutw)
        {
            dane = daneutw;
            Ostatnia_akcja = Action.Utworzona;
            data_utworzenia = data_kontekstowa;

            return true;
        }
        public virtual bool Podpisz(string danepodpisane)
        {
            daneDoWysylki = danepodpisane;
            Ostatnia_akcja = Action.Podpisana;
            // Save turns this flag into sposob_autoryzacji "podpis"; Autoryzuj clears it to
            // "dane".
            podpis_cyfrowy = true;
            return true;
        }
        public virtual bool Autoryzuj(string daneaut)
        {
            daneDoWysylki = daneaut;
            Ostatnia_akcja = Action.Autoryzowana;
            podpis_cyfrowy = false;
            return true;
        }

        public virtual bool Wyslij(string nrRef, string statusNr, string statusOpis)
        {
            // The send takes the current working mode and becomes the latest send before the
            // action is set, so ActionEvent handlers already see it.
            ostatnia_wysylka = new Wysylka(nrRef, statusOpis, statusNr, Tryb_roboczy);
            wysylki.Add(ostatnia_wysylka);
            Ostatnia_akcja = Action.Wyslana;
            LogSentAction();
            return true;
        }
        /// <summary>
        /// Needs a prior Wyslij or a Load that found at least one send. Only status "200" after
        /// trimming marks the receipt as retrieved; other codes store the details but keep the
        /// previous action. The log is written in both cases.
        /// </summary>
        public virtual bool PobierzUPO(string statusNr, string statusOpis, string upo)
        {
            ostatnia_wysylka.Upo = upo;
            ostatnia_wysylka.status_upo_nr = statusNr;
            ostatnia_wysylka.status_upo_opis = statusOpis;
            bool upopobrane = statusNr.Trim() == "200";
            if (upopobrane)
                Ostatnia_akcja = Action.PobraneUPO;
            LogSentAction();
            return true;
        }

        /// <summary>
        /// Serializes the latest send in a separate document, tags it with the instance id, the
        /// parent's name and the form name, and appends its OuterXml as one UTF-8 line to
        /// wysylki.log in the startup folder. Errors are shown in a message box instead of being
        /// thrown, so Wyslij and PobierzUPO still return true.
        /// </summary>
        protected virtual void LogSentAction()
        {
            try
            {
                XmlDocument xmlw = new XmlDocument();

                XmlNode node = this.ostatnia_wysylka.XmlAppendChild(xmlw);

                XmlAttribute attr = xmlw.CreateAttribute("id");
                attr.Value = this.id;
                node.Attributes.Append(attr);

                attr = xmlw.CreateAttribute("filename");
                attr.Value = this.parent.name;
                node.Attributes.Append(attr);

                attr = xmlw.CreateAttribute("decl");
                attr.Value = this.nazwa;
                node.Attributes.Append(attr);

                string info = node.OuterXml;

                StreamWriter sw = new StreamWriter(System.IO.Path.Combine(Application.StartupPath, "wysylki.log"), true, Encoding.UTF8);
                sw.WriteLine(info);
                sw.Close();
            }
            catch (Exception lex)
            {
                MessageBox.Show("Wystąpił nieoczekiwany błąd przy próbie zapisu do pliku.\nTreść:" + lex.Message, "Błąd", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

        }

        /// <summary>
        /// Clearing daneDoWysylki makes DaneDoWysylki fall back to dane. The action is set on the
        /// field, so there is no event and no timestamp refresh.
        /// </summary>
        public virtual void Reset()
        {
            daneDoWysylki = null;
            ostatnia_akcja = Action.Utworzona;
        }

        public delegate void ActionHandler(JupiterFeeder caller);
    }
}
