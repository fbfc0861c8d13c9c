/*
 * Drives e-Deklaracje through EntryPoint, Rozliczenie, EdProcessor and RCollection, mostly by
 * queuing Okna steps that find the visible Wizzard, wait until it is idle at a given action label
 * and then click its buttons. Create tests read the returned save XML directly. DoModal tests walk
 * through creation, qualified signing or amount authorisation, sending and UPO download, and
 * inspect the save string, the dialogs opened on the way and the wizard's info text. Serial and
 * Bulk collections exercise the wizard over two settlements at once. Tests that change static
 * fields or move a stylesheet restore them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Paka;
using Xunit;

namespace Paka.Tests
{
    /// <summary>
    /// e-Deklaracje end to end through EntryPoint and the wizard's own controls, against
    /// stubs/bramka.py (its income for PESEL 80010112345 is 58200.00).
    /// </summary>
    public class Edeklaracje
    {
        /// <summary>
        /// Kwota(Dobra) leads to a 200 UPO status, while Kwota("1000.00") leads to 414, as the
        /// tests below assert.
        /// </summary>
        const string Dobra = "58200.00";

        public Edeklaracje()
        {
            // xUnit builds a new instance for every test, so this preparation runs before each
            // test.
            Dane.Przygotuj();
        }

        static string Przyklad(string plik)
        {
            // Samples are read from the przyklady folder beside the test assembly, so the path
            // does not depend on the working directory.
            return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "przyklady", plik));
        }

        static XmlDocument Zapis(string save)
        {
            XmlDocument d = new XmlDocument();
            d.LoadXml(save);
            return d;
        }

        static string Wartosc(string save, string xpath)
        {
            // The save string is parsed again on each call, and xpath must match a node for
            // InnerText to be read.
            return Zapis(save).SelectSingleNode(xpath).InnerText;
        }

        /// <summary>Clicks after the timer's tick has returned, so dialogs the click opens are driven too.</summary>
        static void Klik(Control w, string nazwa)
        {
            Button b = Okna.Znajdz<Button>(w, nazwa);
            w.BeginInvoke((MethodInvoker)b.PerformClick);
        }

        /// <summary>A step: waits until the wizard is idle with btnAkcja showing the text, then acts.</summary>
        static Func<List<Form>, bool> Przy(string akcja, System.Action<Form> co)
        {
            // The step needs a visible wizard with WizzardCtrl1 enabled. A null akcja waits for
            // btnAkcja to be hidden, which is the end of the wizard; any other value waits for the
            // button to be visible with exactly that label.
            return formy =>
            {
                Form f = formy.FirstOrDefault(x => x.Name == "Wizzard" && x.Visible);
                if (f == null || !Okna.Znajdz<Control>(f, "WizzardCtrl1").Enabled)
                    return false;
                Button b = Okna.Znajdz<Button>(f, "btnAkcja");
                // && binds tighter than ||, so this reads (akcja set and button hidden or labelled
                // otherwise) or (akcja null and button visible). For example, Przy(null, ...)
                // declines while "Pobierz UPO" is still shown.
                if (akcja != null && (!b.Visible || b.Text != akcja) || akcja == null && b.Visible)
                    return false;
                // co runs inside the step itself; the helpers it calls post their clicks through
                // Klik, so this returns before any dialog opens.
                co(f);
                return true;
            };
        }

        static Func<List<Form>, bool> Kliknij(string akcja)
        {
            return Przy(akcja, f => Klik(f, "btnAkcja"));
        }

        static Func<List<Form>, bool> Kwota(string kwota)
        {
            // The amount is typed into txtKwota before the click is queued, so the authorise
            // handler reads it.
            return Przy("Autoryzuj", f => { Okna.Znajdz<TextBox>(f, "txtKwota").Text = kwota; Klik(f, "btnAkcja"); });
        }

        static string Info(Form f)
        {
            return Okna.Znajdz<TextBox>(f, "txtInfo").Text;
        }

        /// <summary>Asks the stand-in directly for the UPO of refId at one gateway; gives the status.</summary>
        static string StatusUpo(string bramka, string refId)
        {
            // This is a minimal SOAP 1.2 request carrying only the reference number. bramka is the
            // gateway's path segment, for example "testowa" or "robocza".
            string koperta = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Body><n:requestUPO xmlns:n=\"urn:n\"><n:document>" + refId + "</n:document></n:requestUPO></s:Body></s:Envelope>";
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/soap+xml";
                XmlDocument d = new XmlDocument();
                d.LoadXml(wc.UploadString("http://127.0.0.1:18081/" + bramka + "/uslugi/dokumenty", koperta));
                // The reply is read by the prefixed tag name ns:status, so it must use that
                // prefix.
                return d.GetElementsByTagName("ns:status")[0].InnerText;
            }
        }

        static void Prowadz(Okna okna, System.Action modal)
        {
            okna.Prowadz(modal, 60);
            // This checks only that every queued step ran; tests that also need no messages assert
            // on Komunikaty themselves.
            Assert.True(okna.Pozostalo == 0, "Niewykonane kroki: " + okna.Pozostalo + "\n" + string.Join("\n", okna.Komunikaty));
        }

        string DoModal(Okna okna, string plik, string save)
        {
            string wynik = null;
            // wynik is assigned inside the modal lambda, so it holds DoModal's return value once
            // Prowadz has come back.
            Prowadz(okna, () => wynik = new EntryPoint().DoModal(Przyklad(plik), plik, save));
            return wynik;
        }

        static void WybierzPodpis(Form f)
        {
            ComboBox cmb = Okna.Znajdz<ComboBox>(f, "cmbRodzajPodpisu");
            // The item is picked by its text. IndexOf gives -1 when the entry is missing, and
            // setting -1 clears the selection.
            cmb.SelectedIndex = cmb.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf("Podpis kwalifikowany");
            Klik(f, "btnAkcja");
        }

        [Fact]
        public void Create_zwraca_utworzona_deklaracje()
        {
            string save = new EntryPoint().Create(Przyklad("rozliczenie.xml"), "rozliczenie.xml", "");
            // Entries in the save are keyed by form code: the one with kod PIT37 must be in state
            // Utworzona, and its Dane holds the declaration XML as text, which is parsed again
            // below.
            Assert.Equal("Utworzona", Wartosc(save, "/Edeklaracje/Edeklaracja[@kod='PIT37']/StatusElfina"));
            XmlDocument dekl = Zapis(Wartosc(save, "//Edeklaracja/Dane"));
            Assert.Equal("Deklaracja", dekl.DocumentElement.LocalName);
            Assert.Equal("PIT-37", dekl.GetElementsByTagName("KodFormularza")[0].InnerText);
            Assert.Equal("80010112345", dekl.GetElementsByTagName("etd:PESEL")[0].InnerText);
            Assert.Equal("60000.00", dekl.GetElementsByTagName("P_21")[0].InnerText);
        }

        [Fact]
        public void Korekta_niesie_zalacznik_ORD_ZU()
        {
            string save = new EntryPoint().Create(Przyklad("korekta.xml"), "korekta.xml", "");
            XmlDocument dekl = Zapis(Wartosc(save, "//Edeklaracja/Dane"));
            XmlNode zal = dekl.DocumentElement.LastChild;
            Assert.Equal("Zalaczniki", zal.LocalName);
            Assert.StartsWith("ORD-ZU", zal.FirstChild.InnerText);
            Assert.Contains("poprawionej informacji PIT-11", zal.InnerText);

            // Without the attachment's stylesheet the correction is not created.
            string xsl = Path.Combine(Application.StartupPath, "xsl", "ORD-ZU(2).xsl");
            // The stylesheet is moved aside rather than deleted, so the finally block can put it
            // back for later tests whatever the assertions do.
            File.Move(xsl, xsl + ".brak");
            try
            {
                Okna okna = new Okna();
                // Create reports the missing stylesheet as a message and returns null instead of
                // throwing, so it runs inside Prowadz to have that message caught in Komunikaty.
                okna.Prowadz(() => save = new EntryPoint().Create(Przyklad("korekta.xml"), "korekta.xml", ""));
                Assert.Null(save);
                Assert.Contains("ORD-ZU(2).xsl", okna.Komunikaty[0]);
            }
            finally
            {
                File.Move(xsl + ".brak", xsl);
            }
        }

        [Fact]
        public void DoModal_podpis_wysylka_UPO_i_ponowne_otwarcie()
        {
            Certyfikat.Przygotuj();
            using (new Stub(18081, "bramka.py"))
            {
                string xml = null, upo = null;
                // The first XMLOutput window gives the declaration XML. The second gives the UPO
                // text with btnPrint.Visible appended, so EndsWith("True") below checks that the
                // print button was shown. The last step cancels once btnAkcja is hidden.
                Okna okna = new Okna()
                    .Krok(Kliknij("Utwórz e-deklarację"))
                    .Krok(Przy("Dalej >", f => Klik(f, "btnPokazXML")))
                    .Na("XMLOutput", f => { xml = Okna.Znajdz<TextBox>(f, "textBoxOutput").Text; f.Close(); })
                    .Krok(Przy("Dalej >", WybierzPodpis))
                    .Krok(Kliknij("Podpisz cyfrowo"))
                    .Krok(Certyfikat.Wybierz())
                    .Krok(Kliknij("Wyślij podpisaną deklarację"))
                    .Krok(Kliknij("Pobierz UPO"))
                    .Krok(Przy(null, f => Klik(f, "btnPokazXML")))
                    .Na("XMLOutput", f => { upo = Okna.Znajdz<TextBox>(f, "textBoxOutput").Text + Okna.Znajdz<Button>(f, "btnPrint").Visible; f.Close(); })
                    .Krok(Przy(null, f => Klik(f, "btnAnuluj")));
                // An empty save string starts a fresh settlement.
                string save = DoModal(okna, "rozliczenie.xml", "");
                Assert.Empty(okna.Komunikaty);
                Assert.Contains("<etd:PESEL>80010112345</etd:PESEL>", xml);
                Assert.Contains("<SkrotDokumentu>", upo);
                Assert.EndsWith("True", upo);
                Assert.Equal("Złożona", Wartosc(save, "//Edeklaracja/StatusElfina"));
                Assert.Equal("podpis", Zapis(save).SelectSingleNode("//DaneDoWysylki/@sposob_autoryzacji").Value);
                Assert.Contains("<NumerReferencyjny>", Wartosc(save, "//Wysylki/Robocza/UPO"));

                string info = null;
                // Reopening with the returned save should reach the final step, with btnAkcja
                // hidden and the UPO button label shown. Cancelling there must return the save
                // unchanged.
                okna = new Okna().Krok(Przy(null, f => { info = Info(f) + Okna.Znajdz<Button>(f, "btnPokazXML").Text; Klik(f, "btnAnuluj"); }));
                Assert.Equal(save, DoModal(okna, "rozliczenie.xml", save));
                Assert.Contains("Dokument złożony", info);
                Assert.EndsWith("Pokaż UPO", info);
            }
        }

        [Fact]
        public void DoModal_autoryzacja_zla_kwota_414_dobra_UPO_i_pomoc()
        {
            using (new Stub(18081, "bramka.py"))
            {
                string tytul = null, po414 = null;
                // The first send uses a wrong amount, so its UPO comes back 414 and the wizard
                // returns to Autoryzuj with panelAutoryzuj shown. The second send, with Dobra,
                // gets 200. btnBezPodpisu opens PomocFrm, whose title is captured.
                Okna okna = new Okna()
                    .Krok(Kliknij("Utwórz e-deklarację"))
                    .Krok(Kliknij("Dalej >"))
                    .Krok(Przy("Autoryzuj", f => Klik(f, "btnBezPodpisu")))
                    .Na("PomocFrm", f => { tytul = f.Text; f.Close(); })
                    .Krok(Kwota("1000.00"))
                    .Krok(Kliknij("Wyślij autoryzowaną deklarację"))
                    .Krok(Kliknij("Pobierz UPO"))
                    .Krok(Przy("Autoryzuj", f => po414 = Info(f) + Okna.Znajdz<Control>(f, "panelAutoryzuj").Visible))
                    .Krok(Kwota(Dobra))
                    .Krok(Kliknij("Wyślij autoryzowaną deklarację"))
                    .Krok(Kliknij("Pobierz UPO"))
                    .Krok(Przy(null, f => Klik(f, "btnAnuluj")));
                string save = DoModal(okna, "rozliczenie.xml", "");
                XmlDocument pomoc = new XmlDocument();
                pomoc.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "skrypty", "pomoc_edeklaracje.xml"));
                // The help entry's id ends with the current year, so the expected title is looked
                // up in pomoc_edeklaracje.xml rather than written into the test.
                Assert.Equal(pomoc.SelectSingleNode("//komunikat[@id='autoryzacja_edeklaracji_" + DateTime.Now.Year + "']/@tytul").Value, tytul);
                Assert.Contains("414", po414);
                Assert.EndsWith("True", po414);
                // Both sends are kept as Robocza entries in order: the first with status 414 and
                // an empty UPO, the second with 200.
                XmlNodeList wysylki = Zapis(save).SelectNodes("//Wysylki/Robocza");
                Assert.Equal(2, wysylki.Count);
                Assert.Equal("414", wysylki[0].SelectSingleNode("StatusUpoNumer").InnerText);
                Assert.Equal("", wysylki[0].SelectSingleNode("UPO").InnerText);
                Assert.Equal("200", wysylki[1].SelectSingleNode("StatusUpoNumer").InnerText);
                Assert.Equal("Złożona", Wartosc(save, "//Edeklaracja/StatusElfina"));
            }
        }

        [Fact]
        public void Zlozona_bez_zapisanej_wysylki_Pobierz_UPO_siega_po_UPO()
        {
            // Replacing the status text in a freshly created save gives a submitted state with no
            // recorded send, so there is no reference number to fetch a UPO with.
            string save = new EntryPoint().Create(Przyklad("rozliczenie.xml"), "rozliczenie.xml", "").Replace(">Utworzona<", ">Złożona<");
            string info = null;
            Okna okna = new Okna()
                .Krok(Kliknij("Pobierz UPO"))
                .Krok(Przy("Pobierz UPO", f => { info = Info(f); Klik(f, "btnAnuluj"); }));
            DoModal(okna, "rozliczenie.xml", save);
            // Exactly one message is expected, while the info text reports the UPO failure and the
            // wizard stays at Pobierz UPO.
            Assert.Contains("Błąd pobierania numeru referencyjnego.", okna.Komunikaty.Single());
            Assert.Contains("Błąd pobrania UPO", info);
        }

        [Fact]
        public void GetUpoVal_numer_referencyjny_i_data_wystawienia()
        {
            using (new Stub(18081, "bramka.py"))
            {
                string plik = Przyklad("rozliczenie.xml");
                Rozliczenie r = new Rozliczenie(plik, "rozliczenie.xml", "");
                EdProcessor p = r.feeders[0].Processor;
                // The calls run in order and && stops at the first false, so the assertion fails
                // at whichever stage did not succeed.
                Assert.True(p.UtworzEdeklaracje() && p.Autoryzuj(Dobra) && p.SendUnsignedDoc() && p.PobierzUPO());
                XmlDocument upo = Zapis(r.feeders[0].Upo);
                EntryPoint ep = new EntryPoint();
                // GetUpoVal reads from the save XmlSaveStr, and the two values must equal the
                // UPO's NumerReferencyjny and its xades:SigningTime.
                Assert.Equal(upo.GetElementsByTagName("NumerReferencyjny")[0].InnerText, ep.GetUpoVal(plik, "rozliczenie.xml", r.XmlSaveStr, "PIT37", "UPO_NumerReferencyjny"));
                Assert.Equal(upo.GetElementsByTagName("xades:SigningTime")[0].InnerText, ep.GetUpoVal(plik, "rozliczenie.xml", r.XmlSaveStr, " ", "UPO_DataWystawienia"));
            }
        }

        [Fact]
        public void SetTrybDomyslny_false_wysyla_na_testowa_i_ponownie_w_trybie_roboczym()
        {
            using (new Stub(18081, "bramka.py"))
            {
                try
                {
                    // SetTrybDomyslny(false) changes static defaults that every later test sees,
                    // hence the finally block that resets them.
                    new EntryPoint().SetTrybDomyslny(false);
                    Okna okna = new Okna()
                        .Krok(Kliknij("Utwórz e-deklarację"))
                        .Krok(Kliknij("Dalej >"))
                        .Krok(Kwota(Dobra))
                        .Krok(Kliknij("Wyślij autoryzowaną deklarację"))
                        .Krok(Kliknij("Pobierz UPO"))
                        .Krok(Kliknij("Wyślij w trybie roboczym"))
                        .Krok(Kliknij("Pobierz UPO"))
                        .Krok(Przy(null, f => Klik(f, "btnAnuluj")));
                    XmlDocument save = Zapis(DoModal(okna, "rozliczenie.xml", ""));
                    // Each number is checked at each gateway. The first number gets 200 from
                    // testowa and 400 from robocza, while the working-mode number gets 200 from
                    // robocza.
                    string testowa = save.SelectSingleNode("//Wysylki/Testowa/NumerReferencyjny").InnerText;
                    string robocza = save.SelectSingleNode("//Wysylki/Robocza/NumerReferencyjny").InnerText;
                    Assert.Equal("200", StatusUpo("testowa", testowa));
                    Assert.Equal("400", StatusUpo("robocza", testowa));
                    Assert.Equal("200", StatusUpo("robocza", robocza));
                }
                finally
                {
                    // This puts the shared flags back to true, true and false for the tests that
                    // follow.
                    JupiterFeeder.trybDomyslny = JPKSupport.trybDomyslny = true;
                    JPKSupport.ukryj_testowy = false;
                }
            }
        }

        [Fact]
        public void Serial_tworzy_i_podpisuje_oba_naraz_i_ostrzega_przy_roznym_stanie()
        {
            Certyfikat.Przygotuj();
            using (new Stub(18081, "bramka.py"))
            {
                RCollection kolekcja = new RCollection(RCollection.CollectionType.Serial);
                Rozliczenie a = new Rozliczenie(Przyklad("rozliczenie.xml"), "a.xml", ""), b = new Rozliczenie(Przyklad("korekta.xml"), "b.xml", "");
                kolekcja.Add(a);
                kolekcja.Add(b);
                string ostrzezenie = null;
                // checkBoxAll makes actions apply to both settlements. Row 1 is deselected before
                // sending, so only the first settlement is sent. Selecting row 1 again at Pobierz
                // UPO leaves the selection in two states, and the final info text is expected to
                // warn about that.
                Okna okna = new Okna()
                    .Na("Wizzard", f => Okna.Znajdz<CheckBox>(f, "checkBoxAll").Checked = true)
                    .Krok(Kliknij("Utwórz e-deklarację"))
                    .Krok(Przy("Dalej >", WybierzPodpis))
                    .Krok(Kliknij("Podpisz cyfrowo"))
                    .Krok(Certyfikat.Wybierz())
                    .Krok(Przy("Wyślij podpisaną deklarację", f => { Okna.Znajdz<ListView>(f, "listView1").Items[1].Selected = false; Klik(f, "btnAkcja"); }))
                    .Krok(Przy("Pobierz UPO", f => Okna.Znajdz<ListView>(f, "listView1").Items[1].Selected = true))
                    .Krok(Przy(null, f => { ostrzezenie = Info(f); Klik(f, "btnAnuluj"); }));
                Prowadz(okna, kolekcja.ShowDialog);
                // a was sent on its own, so it ends at Wyslana, while b stays Podpisana.
                Assert.Equal(Paka.Action.Wyslana, a.feeders[0].Ostatnia_akcja);
                Assert.Equal(Paka.Action.Podpisana, b.feeders[0].Ostatnia_akcja);
                Assert.Contains("różny stan", ostrzezenie);
            }
        }

        [Fact]
        public void Zaznaczenie_obu_w_roznych_trybach_nie_zmienia_trybow()
        {
            // Both settlements are created and authorised through their processors, without the
            // wizard.
            Rozliczenie a = new Rozliczenie(Przyklad("rozliczenie.xml"), "a.xml", ""), b = new Rozliczenie(Przyklad("korekta.xml"), "b.xml", "");
            foreach (Rozliczenie r in new[] { a, b })
                Assert.True(r.feeders[0].Processor.UtworzEdeklaracje() && r.feeders[0].Processor.Autoryzuj(Dobra));
            // Only a leaves working mode, so the two selected settlements differ in mode.
            a.feeders[0].Tryb_roboczy = false;
            RCollection kolekcja = new RCollection(RCollection.CollectionType.Serial);
            kolekcja.Add(a);
            kolekcja.Add(b);
            Okna okna = new Okna()
                .Na("Wizzard", f => Okna.Znajdz<CheckBox>(f, "checkBoxAll").Checked = true)
                .Krok(Przy("Wyślij autoryzowaną deklarację", f => Klik(f, "btnAnuluj")));
            Prowadz(okna, kolekcja.ShowDialog);
            // Assigning both feeders to a new FormularzCtrl must also leave each mode as it was.
            new FormularzCtrl().Feeders = new[] { a.feeders[0], b.feeders[0] };
            Assert.False(a.feeders[0].Tryb_roboczy);
            Assert.True(b.feeders[0].Tryb_roboczy);
        }

        [Fact]
        public void Odmowa_ponownej_wysylki_nie_przelacza_trybu()
        {
            Certyfikat.Przygotuj();
            using (new Stub(18081, "bramka.py"))
            {
                Rozliczenie a = new Rozliczenie(Przyklad("korekta.xml"), "a.xml", ""), b = new Rozliczenie(Przyklad("rozliczenie.xml"), "b.xml", "");
                EdProcessor pa = a.feeders[0].Processor, pb = b.feeders[0].Processor;
                // Both start outside working mode and are taken to UPO by their processors, a by
                // signature and b by amount. The certificate step answers a's signing dialog.
                a.feeders[0].Tryb_roboczy = b.feeders[0].Tryb_roboczy = false;
                bool gotowe = false;
                new Okna().Krok(Certyfikat.Wybierz()).Prowadz(() => gotowe = pa.UtworzEdeklaracje() && pa.PodpiszEdeklaracje() && pa.SendSignedDoc() && pa.PobierzUPO()
                    && pb.UtworzEdeklaracje() && pb.Autoryzuj(Dobra) && pb.SendUnsignedDoc() && pb.PobierzUPO());
                Assert.True(gotowe);
                RCollection kolekcja = new RCollection(RCollection.CollectionType.Serial);
                kolekcja.Add(a);
                kolekcja.Add(b);
                Okna okna = new Okna();
                // The second step waits until a message has appeared, then cancels while the
                // wizard still offers working-mode sending. That message must report differing
                // state, and a must stay outside working mode.
                okna.Na("Wizzard", f => Okna.Znajdz<CheckBox>(f, "checkBoxAll").Checked = true)
                    .Krok(Kliknij("Wyślij w trybie roboczym"))
                    .Krok(formy => okna.Komunikaty.Count > 0 && Przy("Wyślij w trybie roboczym", f => Klik(f, "btnAnuluj"))(formy));
                Prowadz(okna, kolekcja.ShowDialog);
                Assert.Contains("różny stan", okna.Komunikaty[0]);
                Assert.False(a.feeders[0].Tryb_roboczy);
            }
        }

        [Fact]
        public void Blokada_rodzaju_podpisu_po_414_nie_przechodzi_na_inny_wybor()
        {
            using (new Stub(18081, "bramka.py"))
            {
                Rozliczenie a = new Rozliczenie(Przyklad("rozliczenie.xml"), "a.xml", ""), b = new Rozliczenie(Przyklad("korekta.xml"), "b.xml", "");
                EdProcessor pa = a.feeders[0].Processor;
                // PobierzUPO returns false for a because the wrong amount is refused, while b is
                // only created. The selection below then moves from a to b.
                Assert.True(pa.UtworzEdeklaracje() && pa.Autoryzuj("1000.00") && pa.SendUnsignedDoc() && !pa.PobierzUPO() && b.feeders[0].Processor.UtworzEdeklaracje());
                RCollection kolekcja = new RCollection(RCollection.CollectionType.Serial);
                kolekcja.Add(a);
                kolekcja.Add(b);
                bool wlaczony = false;
                Okna okna = new Okna()
                    .Na("Wizzard", f =>
                    {
                        // Selecting row 0, clearing it and selecting row 1 makes the wizard pass
                        // through a's state before showing b's, where the signature choice must be
                        // visible and enabled.
                        ListView lista = Okna.Znajdz<ListView>(f, "listView1");
                        lista.Items[0].Selected = true;
                        lista.Items[0].Selected = false;
                        lista.Items[1].Selected = true;
                        ComboBox cmb = Okna.Znajdz<ComboBox>(f, "cmbRodzajPodpisu");
                        wlaczony = cmb.Visible && cmb.Enabled;
                        Klik(f, "btnAnuluj");
                    });
                Prowadz(okna, kolekcja.ShowDialog);
                Assert.True(wlaczony);
            }
        }

        [Fact]
        public void Bulk_tworzy_podpisuje_wysyla_zbiorczo_i_pobiera_UPO()
        {
            Certyfikat.Przygotuj();
            using (new Stub(18081, "bramka.py"))
            {
                RCollection kolekcja = new RCollection(RCollection.CollectionType.Bulk);
                kolekcja.Add(new Rozliczenie(Przyklad("rozliczenie.xml"), "a.xml", ""));
                kolekcja.Add(new Rozliczenie(Przyklad("korekta.xml"), "b.xml", ""));
                // GetBulkMotorData builds one collective settlement from the two, and the wizard
                // then runs it as a single declaration.
                Rozliczenie zbiorcze = new Rozliczenie(kolekcja.GetBulkMotorData("Zbiorcze(1)"), "zbiorcze", "");
                Okna okna = new Okna()
                    .Krok(Kliknij("Utwórz e-deklarację"))
                    .Krok(Kliknij("Dalej >"))
                    .Krok(Kliknij("Podpisz cyfrowo"))
                    .Krok(Certyfikat.Wybierz())
                    .Krok(Kliknij("Wyślij podpisaną deklarację"))
                    .Krok(Kliknij("Pobierz UPO"))
                    .Krok(Przy(null, f => Klik(f, "btnAnuluj")));
                Prowadz(okna, () => new Wizzard(zbiorcze).ShowDialog());
                JupiterFeeder zb = zbiorcze.feeders.Single(x => x != null);
                Assert.True(zb.IsBulk());
                // Dane must hold both PIT37 declarations under DokumentZbiorczy, and the UPO must
                // be issued for form code ZBIORCZE.
                Assert.Equal(2, Zapis(zb.Dane).SelectNodes("/DokumentZbiorczy/Dokument/decldata[@name='PIT37']").Count);
                Assert.Equal(Paka.Action.PobraneUPO, zb.Ostatnia_akcja);
                Assert.Equal("ZBIORCZE", Zapis(zb.Upo).GetElementsByTagName("KodFormularza")[0].InnerText);
            }
        }
    }
}
