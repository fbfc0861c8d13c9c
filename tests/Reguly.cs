/*
 * Checks the library's settlement rules: how GetDates picks its text, how a Rozliczenie loads an
 * example file and restores a saved state, how a bulk RCollection merges settlements, and what
 * SchemaValidator reports. Example files come from przyklady beside the test assembly. Only one
 * test drives a dialog call, through a scriptless Okna.
 */
using System;
using System.IO;
using System.Xml;
using Paka;
using Xunit;

namespace Paka.Tests
{
    public class Reguly
    {
        /// <summary>
        /// Reads an example from przyklady under the test assembly's folder, so the examples must
        /// be copied to the build output.
        /// </summary>
        static string Przyklad(string plik)
        {
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "przyklady", plik));
        }

        [Fact]
        public void GetDates_kolejnosc_i_teksty()
        {
            // A date in the sixth argument wins over everything else; next comes a from–to range,
            // but only when both ends are present.
            Assert.Equal("2024-05-01", IRozliczenie.GetDates("3", "2024", "2", "2024-01-01", "2024-03-31", "2024-05-01", "M"));
            Assert.Equal("od 2024-01-01 do 2024-03-31", IRozliczenie.GetDates("3", "2024", "2", "2024-01-01", "2024-03-31", "", "M"));
            Assert.Equal("marzec 2024", IRozliczenie.GetDates("3", "2024", "2", "", null, "", "M"));
            // With both range ends empty or null, the period type picks the text. "K" names the
            // quarter from the third argument, with two spaces before the year. "M" names the
            // month, but month 13 has no name and stays a number.
            Assert.Equal("II kwartał  2024", IRozliczenie.GetDates("3", "2024", "2", null, null, null, "K"));
            Assert.Equal("13 2024", IRozliczenie.GetDates("13", "2024", null, null, null, null, "M"));
            // With no period type, a month is used when present, otherwise the quarter, otherwise
            // the year alone. With no values at all the result is empty.
            Assert.Equal("kwiecień 2024", IRozliczenie.GetDates("4", "2024", "2", null, null, null, null));
            Assert.Equal("III kwartał  2024", IRozliczenie.GetDates("", "2024", "3", null, null, null, null));
            Assert.Equal("2024", IRozliczenie.GetDates(null, "2024", null, null, null, null, null));
            Assert.Equal("", IRozliczenie.GetDates(null, null, null, null, null, null, null));
        }

        [Fact]
        public void Rozliczenie_z_pliku_i_zapis_przywraca_stan()
        {
            // The name comes from the file part of the second argument; an empty third argument
            // means there is no saved state.
            Rozliczenie r = new Rozliczenie(Przyklad("rozliczenie.xml"), "/tmp/rozliczenie.xml", "");
            Assert.Equal("rozliczenie.xml", r.name);
            Assert.Equal("JAN KOWALSKI", r.person);
            Assert.Equal("2024", r.dates);
            Assert.Equal(2, r.feeders.Length);
            Assert.Null(r.feeders[1]);
            JupiterFeeder f = r.feeders[0];
            Assert.Equal("PIT37", f.id_edekl);
            Assert.Equal("PIT-37(30).xsl", f.xslt);
            Assert.Equal("pierwotne", f.charakter);

            // Utworz sets the data and the last action. XmlSaveStr carries both, with the Id, into
            // r2, and saving r2 again must give the same string.
            f.Utworz("<Deklaracja/>");
            string save = r.XmlSaveStr;
            Rozliczenie r2 = new Rozliczenie(Przyklad("rozliczenie.xml"), "rozliczenie.xml", save);
            Assert.Equal(r.Id, r2.Id);
            Assert.Equal(Paka.Action.Utworzona, r2.feeders[0].Ostatnia_akcja);
            Assert.Equal("<Deklaracja/>", r2.feeders[0].Dane);
            Assert.Equal(save, r2.XmlSaveStr);

            // A declaration with an empty form name and no taxpayer takes the payer's name.
            string bezNazw = Przyklad("rozliczenie.xml").Replace(">PIT-37<", "><").Replace(">OF<", "><").Replace("fPodatnik_Imie\" type=\"text\">JAN", "fPlatnik_Nazwa\">FIRMA");
            JupiterFeeder bez = new Rozliczenie(bezNazw, "a.xml", "").feeders[0];
            Assert.Equal("FIRMA", bez.podatnik);
            // UtworzEdeklaracje reads its data files from the startup folder, so they are copied
            // there first.
            Dane.Przygotuj();
            bool utworzona = false;
            // The Okna has no steps, so any message box is recorded and closed and cannot block
            // the call.
            new Okna().Prowadz(() => utworzona = bez.Processor.UtworzEdeklaracje());
            Assert.True(utworzona);
        }

        [Fact]
        public void GetBulkMotorData_laczy_rozliczenia()
        {
            RCollection bulk = new RCollection(RCollection.CollectionType.Bulk);
            bulk.Add(new Rozliczenie(Przyklad("rozliczenie.xml"), "a.xml", ""));
            // A bulk collection holding a single settlement is rejected.
            Assert.Throws<Exception>(() => bulk.GetBulkMotorData("Zbiorcze(1)"));
            bulk.Add(new Rozliczenie(Przyklad("korekta.xml"), "b.xml", ""));
            bulk.Add(new Rozliczenie(Przyklad("rozliczenie.xml"), "c.xml", ""));

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(bulk.GetBulkMotorData("Zbiorcze(1)"));
            // Each settlement appears as its own rozl under MERGED_DATA, the summary name counts
            // them, and the sheet name passed in is kept as arkusz_xsl.
            Assert.Equal(3, doc.SelectNodes("rozl/rozldecldata/decldata[@name='BULK']/MERGED_DATA/rozl").Count);
            Assert.Equal("3 deklaracje", doc.SelectSingleNode("rozl/rozldecldata/decldata[@name='all']/var[@name='fPodatnik_Nazwa']").InnerText);
            Assert.Equal("Zbiorcze(1)", doc.SelectSingleNode("rozl/rozldecldata/decldata[@name='BULK']/var[@name='arkusz_xsl']").InnerText);

            // A Serial collection throws as well, here with no settlements added.
            Assert.Throws<Exception>(() => new RCollection(RCollection.CollectionType.Serial).GetBulkMotorData("x"));
        }

        [Fact]
        public void SchemaValidator_werdykty()
        {
            string xsd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "przyklady", "jpk.xsd");
            SchemaValidator sv = new SchemaValidator();
            sv.Validate(Przyklad("JPK_VAT_przyklad.xml"), xsd);
            // On failure, the validator's message is shown as the assertion text.
            Assert.True(sv.m_success, sv.validation);

            // Text in a numeric field fails validation, and the message gives the line where the
            // bad element sits.
            sv.Validate(Przyklad("JPK_VAT_przyklad.xml").Replace("<K_20>115.00</K_20>", "<K_20>sto</K_20>"), xsd);
            Assert.False(sv.m_success);
            Assert.Contains("linii 32", sv.validation);

            // A missing schema file gives a failed verdict that names the path, not an exception.
            sv.Validate(Przyklad("JPK_VAT_przyklad.xml"), xsd + ".brak");
            Assert.False(sv.m_success);
            Assert.Contains("jpk.xsd.brak", sv.validation);

            // Malformed XML also fails, reporting its first line.
            sv.Validate("<JPK>", xsd);
            Assert.False(sv.m_success);
            Assert.Contains("linii 1", sv.validation);
        }
    }
}
