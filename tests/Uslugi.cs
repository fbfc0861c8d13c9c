using System.Xml;
using Paka;
using Xunit;

namespace Paka.Tests
{
    public class Uslugi
    {
        [Fact]
        public void GetGUSData_dane_podmiotu_z_REGON()
        {
            using (new Stub(18084, "gus.py"))
            {
                EntryPoint paka = new EntryPoint();
                // The answer is XML with the entity's fields under root/dane. An unknown NIP gives
                // an empty string.
                string wynik = paka.GetGUSData("5251234560");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(wynik);
                Assert.Equal("PRZEDSIĘBIORSTWO HANDLOWE LIPA SPÓŁKA Z OGRANICZONĄ ODPOWIEDZIALNOŚCIĄ", doc.SelectSingleNode("root/dane/Nazwa").InnerText);
                Assert.Equal("147123450", doc.SelectSingleNode("root/dane/Regon").InnerText);
                Assert.Equal("", paka.GetGUSData("1112223332"));
            }
        }

        [Fact]
        public void GetGUSData_zly_klucz_daje_komunikat()
        {
            using (new Stub(18084, "gus.py", "inny-klucz-uzytkownika"))
                Assert.Equal("Błąd logowania do usługi GUS: nieprawidłowy klucz użytkownika.", new EntryPoint().GetGUSData("5251234560"));
        }

        [Fact]
        public void GetVATStatus_na_dzien()
        {
            using (new Stub(18085, "vat.py"))
            {
                EntryPoint paka = new EntryPoint();
                const string jest = "Podmiot o podanym identyfikatorze podatkowym NIP jest zarejestrowany jako podatnik VAT ";
                const string nie = "Podmiot o podanym identyfikatorze podatkowym NIP nie jest zarejestrowany jako podatnik VAT";
                // The status word is appended to a fixed sentence. A NIP with a changed last digit
                // gives the query error text.
                Assert.Equal(jest + "czynny", paka.GetVATStatus("5251234560", "2024-03-15"));
                Assert.Equal(jest + "zwolniony", paka.GetVATStatus("6772345676", "2024-03-15"));
                Assert.Equal(nie, paka.GetVATStatus("1112223332", "2024-03-15"));
                Assert.Equal("Błąd zapytania - Nieprawidłowy Numer Identyfikacji Podatkowej", paka.GetVATStatus("5251234561", "2024-03-15"));
                // The same NIP that is active on the first date is reported as not registered on
                // an earlier date, so the date argument reaches the query.
                Assert.Equal(nie, paka.GetVATStatus("5251234560", "2016-04-30"));
            }
        }
    }
}
