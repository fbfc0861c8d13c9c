/*
 * Holds the state of one document submission: reference number, status codes and descriptions,
 * working or test mode, the send time and the raw UPO XML. Two read-only properties parse that XML
 * lazily for its StempelCzasu and DataWplyniecia elements and cache the results, and assigning Upo
 * clears both caches so they follow the new XML. The constructors either stamp the send time now
 * or restore all values given by the caller. XmlAppendChild and XmlAppendChildJPK build a detached
 * element of the given document holding the stored values as child nodes, through the
 * JupiterFeeder or JPKSupport helper.
 */
using System;
using System.Xml;
using System.Windows.Forms;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace Paka
{
    /// <summary>
    /// Informacje na temat wysylki dokumentu - status, data, upo
    /// </summary>
    public class Wysylka
    {
        public string numer_referencyjny = null;
        public string status_opis = null;
        public string status_nr = null;
        /// <summary>
        /// Raw UPO XML text, read through Upo and parsed on demand by StempelCzasu and DateFromUpo.
        /// </summary>
        private string upo = null;
        public string status_upo_opis = null;
        public string status_upo_nr = null;
        public bool tryb_roboczy = false;
        private string data_wysylki = null;
        private string dateFromUpo = null;
        private string stempelCzasu = null;
        /// <summary>
        /// Upo
        /// </summary>
        public string Upo
        {
            set
            {
                // Clearing both caches here stops StempelCzasu and DateFromUpo from returning
                // values taken from a previous UPO.
                this.upo = value;
                this.dateFromUpo = null;
                this.stempelCzasu = null;
            }
            get
            {
                return upo;
            }
        }
        /// <summary>
        /// Stempel czasu
        /// </summary>
        public string StempelCzasu
        {
            get
            {
                if (this.stempelCzasu != null)
                    return stempelCzasu;
                if (this.upo == null || this.upo.Trim() == "")
                    return null;
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, external entities and DTDs referenced by the UPO text are not
                // fetched while loading.
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.LoadXml(this.upo.Trim());
                    // If there is no StempelCzasu element, Item(0) is null and the InnerText
                    // access throws; the catch leaves the cache null, so the property returns null
                    // and parses again on the next read.
                    this.stempelCzasu = xmlDoc.GetElementsByTagName("StempelCzasu").Item(0).InnerText;
                }
                catch (Exception ex)
                {
                    string aa = ex.Message;
                }
                return stempelCzasu;
            }
        }
        /// <summary>
        /// Data z UPO (bez aktualnej daty)
        /// </summary>
        public string DateFromUpo
        {
            get
            {
                if (this.dateFromUpo != null)
                    return dateFromUpo;
                // Without a UPO the send time is returned but not cached.
                if (this.upo == null || this.upo.Trim() == "")
                    return data_wysylki;
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                try
                {
                    xmlDoc.LoadXml(this.upo.Trim());
                    this.dateFromUpo = xmlDoc.GetElementsByTagName("DataWplyniecia").Item(0).InnerText;
                }
                catch (Exception ex) 
                {
                    string aa = ex.Message;
                }
                // A missing or blank DataWplyniecia, or one SoapDateTime cannot parse, falls back
                // to the send time; a parsed value is rewritten in the yyyy-MM-dd HH:mm:ss form
                // that the send time also uses.
                if (this.dateFromUpo == null || this.dateFromUpo.Trim() == "")
                {
                    this.dateFromUpo = this.data_wysylki;
                }
                else
                {
                    try
                    {
                        DateTime data = SoapDateTime.Parse(this.dateFromUpo);
                        this.dateFromUpo = data.ToString("yyyy-MM-dd HH:mm:ss");
                    }
                    catch(Exception ex)
                    {
                        string str = ex.Message;
                        this.dateFromUpo = this.data_wysylki;
                    }
                }
                return dateFromUpo;

            }
        }

        /// <summary>
        /// Wysyłka
        /// </summary>
        /// <param name="nrRef"></param>
        /// <param name="statusOpis"></param>
        /// <param name="robocza"></param>
        public Wysylka(string nrRef, string statusOpis, string statusNr, bool robocza)
        {
            this.numer_referencyjny = nrRef;
            this.status_opis = statusOpis;
            this.status_nr = statusNr;
            this.upo = null;
            this.status_upo_nr = null;
            this.status_upo_opis = null;
            this.tryb_roboczy = robocza;
            // Stamps the current local time, in the same text format DateFromUpo produces.
            this.data_wysylki = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// Wysyłka
        /// </summary>
        /// <param name="nrRef"></param>
        /// <param name="statusOpis"></param>
        /// <param name="robocza"></param>
        public Wysylka(string nrRef, string statusOpis, string statusNr, bool robocza, string upo, string data, string statusUpoOpis, string statusUpoNr)
        {
            this.numer_referencyjny = nrRef;
            this.status_opis = statusOpis;
            this.status_nr = statusNr;
            this.upo = upo;
            this.tryb_roboczy = robocza;
            // The send time is kept as given, with no format check, and is written back verbatim
            // by XmlAppendChild.
            this.data_wysylki = data;
            this.status_upo_nr = statusUpoNr;
            this.status_upo_opis = statusUpoOpis;
        }
        public XmlNode XmlAppendChild(XmlDocument xmlSave)
        {
            // The element is named Robocza for working-mode submissions and Testowa otherwise, so
            // the mode is stored only in the element name.
            string name = "Testowa";
            if (this.tryb_roboczy)
                name = "Robocza";
            XmlElement wysylka = xmlSave.CreateElement(name);
            JupiterFeeder.AddNodeValue(wysylka, "DataWysyłki", this.data_wysylki);
            JupiterFeeder.AddNodeValue(wysylka, "NumerReferencyjny", this.numer_referencyjny);
            JupiterFeeder.AddNodeValue(wysylka, "StatusNumer", this.status_nr);
            JupiterFeeder.AddNodeValue(wysylka, "StatusOpis", this.status_opis);
            JupiterFeeder.AddNodeValue(wysylka, "UPO", this.Upo);
            JupiterFeeder.AddNodeValue(wysylka, "StatusUpoNumer", this.status_upo_nr);
            JupiterFeeder.AddNodeValue(wysylka, "StatusUpoOpis", this.status_upo_opis);

            return wysylka;
        }

        /// <summary>
        /// Same layout as XmlAppendChild, built through JPKSupport.AddNodeValue; the element is
        /// created by xmlSave but not attached, so the caller must append it.
        /// </summary>
        public XmlNode XmlAppendChildJPK(XmlDocument xmlSave)
        {
            string name = "Testowa";
            if (this.tryb_roboczy)
                name = "Robocza";
            XmlElement wysylka = xmlSave.CreateElement(name);
            JPKSupport.AddNodeValue(wysylka, "DataWysyłki", this.data_wysylki);
            JPKSupport.AddNodeValue(wysylka, "NumerReferencyjny", this.numer_referencyjny);
            JPKSupport.AddNodeValue(wysylka, "StatusNumer", this.status_nr);
            JPKSupport.AddNodeValue(wysylka, "StatusOpis", this.status_opis);
            JPKSupport.AddNodeValue(wysylka, "UPO", this.Upo);
            JPKSupport.AddNodeValue(wysylka, "StatusUpoNumer", this.status_upo_nr);
            JPKSupport.AddNodeValue(wysylka, "StatusUpoOpis", this.status_upo_opis);

            return wysylka;
        }
    }
}
