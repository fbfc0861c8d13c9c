/*
 * Drives JPK submissions through EntryPoint.DoModalJPK, CreateJPK and JPKSupport against an
 * e-document service, plus an ePUAP service in one test, each started for the test that needs it.
 * Steps recognise the wizard's stage by its info text together with the action button's label, and
 * they act through BeginInvoke so that later steps can match any modal dialog the action opens.
 * The tests cover certificate and profile signing, validation against jpk.xsd with a line-numbered
 * error, a file rejected for its checksum, resending in working mode and the processor's full
 * chain. JPKSupport.ukryj_testowy and JPKLib.xlib are static and are set by tests before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Paka;
using Xunit;

namespace Paka.Tests
{
    public class Jpk
    {
        const string Nazwa = "JPK_VAT_przyklad.xml";
        static readonly string Xsd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "przyklady", "jpk.xsd");
        /// <summary>
        /// The file is read once, when the class is first used. Tests alter copies of it, since
        /// Replace returns a new string.
        /// </summary>
        static readonly string Plik = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "przyklady", Nazwa));

        static Stub Serwis()
        {
            // Each call passes a new path under the temp directory, made unique by a Guid.
            return new Stub(18082, "edokumenty.py", Path.Combine(Path.GetTempPath(), "paka-edok-" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>A step: once the wizard is idle at the step with this info text and action label, runs the action after the timer's tick (so that dialogs it opens can be driven).</summary>
        static Func<List<Form>, bool> Gdy(string info, string akcja, Action<Form> co)
        {
            return formy =>
            {
                Form f = formy.FirstOrDefault(x => x.Name == "Wizzard" && x.Visible);
                // info is matched as a substring while akcja must equal the label exactly, so two
                // steps can share an info text such as "Zweryfikowano" and differ only by label.
                if (f == null || !f.Controls.Find("WizzardCtrl1", true)[0].Enabled || !Okna.Znajdz<TextBox>(f, "txtInfo").Text.Contains(info) || Okna.Znajdz<Button>(f, "btnAkcja").Text != akcja)
                    return false;
                f.BeginInvoke(new System.Action(() => co(f)));
                return true;
            };
        }

        static Action<Form> Klik(string przycisk)
        {
            return f => Okna.Kliknij(f, przycisk);
        }

        static string Wezel(string save, string xpath)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(save);
            XmlNode n = doc.SelectSingleNode(xpath);
            // Returning null for a missing node lets callers assert on its absence.
            return n == null ? null : n.InnerText;
        }

        [Fact]
        public void Podpis_certyfikatem_wysylka_i_UPO()
        {
            Certyfikat.Przygotuj();
            // This is set explicitly because it is static and other tests change it.
            JPKSupport.ukryj_testowy = false;
            using (Serwis())
            {
                string save = null;
                // chkTryb is ticked before signing, and the UPO is later checked against the
                // reference number stored under Testowa in the save.
                Okna okna = new Okna()
                    .Krok(Gdy("Utworzono plik JPK", "Dalej >", Klik("btnAkcja")))
                    .Krok(Gdy("Zweryfikowano", "Dalej >", Klik("btnAkcja")))
                    .Krok(Gdy("Zweryfikowano", "Podpisz cyfrowo", f => { Okna.Znajdz<CheckBox>(f, "chkTryb").Checked = true; Okna.Kliknij(f, "btnAkcja"); }))
                    .Krok(Certyfikat.Wybierz())
                    .Krok(Gdy("Podpisano", "Wyślij plik JPK", Klik("btnAkcja")))
                    .Krok(Gdy("Wysłano plik JPK", "Pobierz UPO", Klik("btnAkcja")))
                    .Krok(Gdy("Dokument złożony", "Wyślij w trybie roboczym", f => f.Close()));
                okna.Prowadz(() => save = new EntryPoint().DoModalJPK(Plik, Nazwa, "", Xsd));
                // The message includes the save, so a failed run shows how far it got.
                Assert.True(okna.Pozostalo == 0, string.Join("\n", okna.Komunikaty) + save);
                Assert.Equal("Złożony", Wezel(save, "//StatusElfina"));
                string upo = new EntryPoint().GetUpoValJPK(Plik, Nazwa, save);
                Assert.Contains("<NumerReferencyjny>" + Wezel(save, "//Testowa/NumerReferencyjny") + "</NumerReferencyjny>", upo);
                Assert.Contains("<NazwaPliku>" + Nazwa + "</NazwaPliku>", upo);
            }
        }
        [Fact]
        public void Weryfikacja_przyklad_przechodzi_a_blad_ma_numer_linii()
        {
            string save = null, data = null;
            Okna okna = new Okna()
                .Krok(Gdy("Utworzono plik JPK", "Dalej >", Klik("btnAkcja")))
                .Krok(Gdy("Zweryfikowano", "Dalej >", f => { data = Okna.Znajdz<ListView>(f, "listView1").Items[0].SubItems[6].Text; f.Close(); }));
            okna.Prowadz(() => save = new EntryPoint().DoModalJPK(Plik, Nazwa, "", Xsd));
            Assert.Equal("Zweryfikowany", Wezel(save, "//StatusElfina"));
            // Column 6 of the first row must show the file's DataWytworzeniaJPK, which is read
            // from the sample through local-name() so its namespace does not matter.
            Assert.Equal(Wezel(Plik, "//*[local-name()='DataWytworzeniaJPK']"), data);

            string info = null, zapisany = Path.Combine(Path.GetTempPath(), "paka-" + Guid.NewGuid().ToString("N") + ".xml");
            okna = new Okna()
                .Krok(Gdy("Utworzono plik JPK", "Dalej >", Klik("btnAkcja")))
                .Krok(Gdy("linii", "Dalej >", f => { info = Okna.Znajdz<TextBox>(f, "txtInfo").Text; Okna.Kliknij(f, "btnZapisz"); }))
                .Krok(formy =>
                {
                    // The save dialog is found by its type name. Its controls are gathered with
                    // Wszystkie, since the file-name box need not be a direct child.
                    Form d = formy.FirstOrDefault(x => x.GetType().Name.Contains("DialogForm") && x.Visible);
                    if (d == null)
                        return false;
                    List<Control> wszystkie = Wszystkie(d);
                    // The file-name box is the combo box prefilled with Nazwa, and it receives the
                    // temp path.
                    wszystkie.OfType<ComboBox>().First(c => c.Text == Nazwa).Text = zapisany;
                    // Save is matched with the accelerator & removed, and it is clicked after this
                    // step has returned.
                    d.BeginInvoke(new System.Action(() => wszystkie.OfType<Button>().First(b => b.Text.Replace("&", "") == "Save").PerformClick()));
                    return true;
                })
                .Krok(Gdy("linii", "Dalej >", f => f.Close()));
            // Putting text into K_20 makes validation fail. The info text must cite the line, the
            // status stays Utworzony, and the file written through the save dialog keeps the
            // altered value.
            okna.Prowadz(() => save = new EntryPoint().DoModalJPK(Plik.Replace("<K_20>115.00</K_20>", "<K_20>sto</K_20>"), Nazwa, "", Xsd));
            Assert.True(okna.Pozostalo == 0, string.Join("\n", okna.Komunikaty));
            Assert.Contains("linii 32", info);
            Assert.Equal("Utworzony", Wezel(save, "//StatusElfina"));
            Assert.Contains("<K_20>sto</K_20>", File.ReadAllText(zapisany));
        }

        static List<Control> Wszystkie(Control c)
        {
            // The search is depth-first: each control is followed by all of its descendants, so a
            // panel holding two buttons gives panel, button, button.
            List<Control> l = new List<Control>();
            foreach (Control k in c.Controls)
            {
                l.Add(k);
                l.AddRange(Wszystkie(k));
            }
            return l;
        }

        [Fact]
        public void Plik_odrzucony_przez_magazyn_konczy_sie_bledem_wysylki()
        {
            Certyfikat.Przygotuj();
            using (Serwis())
            {
                JPKSupport s = new JPKSupport(Plik, Nazwa, "");
                JPKLib.xlib = null;
                bool podpisany = false;
                // The four stages run in order and stop at the first false, while the queued step
                // answers the certificate dialog opened by Sign.
                new Okna().Krok(Certyfikat.Wybierz()).Prowadz(() => podpisany = s.Processor.GenerateOneTime256BitKey() && s.Processor.CreateEncryptedJPK() && s.Processor.CreateInitUpload() && s.Processor.Sign(false));
                Assert.True(podpisany);
                // the saved encrypted file no longer matches the MD5 that the signed init document declares
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(s.XmlSaveStr);
                XmlNode dane = doc.SelectSingleNode("//DaneJPKDoWysylki");
                byte[] bajty = Convert.FromBase64String(dane.InnerText);
                // Flipping the lowest bit of the first byte changes the encrypted data and keeps
                // the base64 valid.
                bajty[0] ^= 1;
                dane.InnerText = Convert.ToBase64String(bajty);

                string save = null, info = null;
                Okna okna = new Okna()
                    .Krok(Gdy("Podpisano", "Wyślij plik JPK", Klik("btnAkcja")))
                    .Krok(Gdy("Błąd wysyłki pliku", "Wyślij plik JPK", f => { info = Okna.Znajdz<TextBox>(f, "txtInfo").Text; f.Close(); }));
                okna.Prowadz(() => save = new EntryPoint().DoModalJPK(Plik, Nazwa, doc.OuterXml, Xsd));
                Assert.True(okna.Pozostalo == 0, string.Join("\n", okna.Komunikaty));
                Assert.Contains("Md5Mismatch", info);
                // A failed send leaves the save at Podpisany.
                Assert.Equal("Podpisany", Wezel(save, "//StatusElfina"));
            }
        }

        [Fact]
        public void Podpis_profilem_zaufanym_i_wysylka()
        {
            using (Serwis())
            using (new Stub(18083, "epuap.py"))
            {
                string save = null;
                // epuap builds a step that fills in the profile dialog. It holds off while a
                // message box is visible, so the second attempt starts only after the refusal
                // message has gone.
                Func<string, Func<List<Form>, bool>> epuap = haslo => formy =>
                {
                    Form f = formy.FirstOrDefault(x => x.Name == "EpuapDlg" && x.Visible);
                    if (f == null || formy.Any(x => x.GetType().FullName.Contains("MessageBox") && x.Visible))
                        return false;
                    Okna.Znajdz<TextBox>(f, "txtLogin").Text = "jan.kowalski";
                    Okna.Znajdz<TextBox>(f, "txtHaslo").Text = haslo;
                    f.BeginInvoke(new System.Action(() => Okna.Kliknij(f, "btnPodpisz")));
                    return true;
                };
                // Index 1 of cmbRodzajPodpisu leads to the EpuapDlg handled by the epuap steps.
                // The wrong password comes first, then the accepted one.
                Okna okna = new Okna()
                    .Krok(Gdy("Utworzono plik JPK", "Dalej >", Klik("btnAkcja")))
                    .Krok(Gdy("Zweryfikowano", "Dalej >", f => { Okna.Znajdz<ComboBox>(f, "cmbRodzajPodpisu").SelectedIndex = 1; Okna.Kliknij(f, "btnAkcja"); }))
                    .Krok(Gdy("Zweryfikowano", "Podpisz cyfrowo", Klik("btnAkcja")))
                    .Krok(epuap("zle haslo"))
                    .Krok(epuap("Haslo.PZ1"))
                    .Krok(Gdy("Podpisano", "Wyślij plik JPK", Klik("btnAkcja")))
                    .Krok(Gdy("Wysłano plik JPK", "Pobierz UPO", f => f.Close()));
                okna.Prowadz(() => save = new EntryPoint().DoModalJPK(Plik, Nazwa, "", Xsd));
                Assert.True(okna.Pozostalo == 0, string.Join("\n", okna.Komunikaty));
                // The refusal must appear among the messages, the send leaves the status at
                // Przetwarzany, and the signed init document must carry the signer's surname.
                Assert.Contains(okna.Komunikaty, k => k.StartsWith("Profil Zaufany ePUAP") && k.Contains("Odmowa"));
                Assert.Equal("Przetwarzany", Wezel(save, "//StatusElfina"));
                Assert.Contains("KOWALSKI", Wezel(save, "//InitUploadSigned"));
            }
        }

        [Fact]
        public void CreateJPK_daje_zapis_w_stanie_Utworzony()
        {
            string save = new EntryPoint().CreateJPK(Plik, Nazwa, "");
            Assert.Equal("Utworzony", Wezel(save, "//StatusElfina"));
            Assert.Equal(Plik, Wezel(save, "//DaneJPK"));
            // A save marked Podpisany still gives Utworzony with the same PlikiJPK Id, so
            // CreateJPK resets the state but keeps the file's Id.
            string ponowny = new EntryPoint().CreateJPK(Plik, Nazwa, save.Replace("Utworzony", "Podpisany"));
            Assert.Equal("Utworzony", Wezel(ponowny, "//StatusElfina"));
            Assert.Equal(Wezel(save, "/PlikiJPK/@Id"), Wezel(ponowny, "/PlikiJPK/@Id"));
        }

        [Fact]
        public void Ponowna_wysylka_w_trybie_roboczym()
        {
            Certyfikat.Przygotuj();
            JPKSupport.ukryj_testowy = false;
            using (Serwis())
            {
                JPKSupport s = new JPKSupport(Plik, Nazwa, "");
                // Starting outside working mode, ProcessJPK submits once. The wizard then offers
                // working-mode sending, and after that second submission the button is hidden and
                // both the Testowa and Robocza UPOs remain in the save.
                s.Tryb_roboczy = false;
                JPKLib.xlib = null;
                new Okna().Krok(Certyfikat.Wybierz()).Prowadz(() => s.Processor.ProcessJPK());
                bool widoczny = true;
                string save = null;
                Okna okna = new Okna()
                    .Krok(Gdy("Dokument złożony", "Wyślij w trybie roboczym", Klik("btnAkcja")))
                    .Krok(Gdy("Zweryfikowano", "Podpisz cyfrowo", Klik("btnAkcja")))
                    .Krok(Certyfikat.Wybierz())
                    .Krok(Gdy("Podpisano", "Wyślij plik JPK", Klik("btnAkcja")))
                    .Krok(Gdy("Wysłano plik JPK", "Pobierz UPO", Klik("btnAkcja")))
                    .Krok(Gdy("Dokument złożony", "Wyślij w trybie roboczym", f => { widoczny = Okna.Znajdz<Button>(f, "btnAkcja").Visible; f.Close(); }));
                okna.Prowadz(() => save = new EntryPoint().DoModalJPK(Plik, Nazwa, s.XmlSaveStr, Xsd));
                Assert.True(okna.Pozostalo == 0, string.Join("\n", okna.Komunikaty));
                Assert.False(widoczny);
                Assert.Equal("roboczy", Wezel(save, "//PlikJPK/@tryb"));
                Assert.Contains("robocza", Wezel(save, "//Robocza/UPO"));
                Assert.Contains("testowa", Wezel(save, "//Testowa/UPO"));
            }
        }

        [Fact]
        public void ProcessJPK_konczy_sie_UPO()
        {
            Certyfikat.Przygotuj();
            using (Serwis())
            {
                JPKSupport s = new JPKSupport(Plik, Nazwa, "");
                JPKLib.xlib = null;
                bool wynik = false;
                // An intermediate document that cannot be written does not stop the submission.
                string zajety = Path.GetFullPath("support.InitUploadXMLResponse.InnerXml");
                File.Delete(zajety);
                Directory.CreateDirectory(zajety);
                Okna okna = new Okna().Krok(Certyfikat.Wybierz());
                try
                {
                    okna.Prowadz(() => wynik = s.Processor.ProcessJPK());
                }
                finally
                {
                    // The blocking directory is removed in finally, so it never outlives the test.
                    Directory.Delete(zajety);
                }
                Assert.True(wynik, string.Join("\n", okna.Komunikaty));
                Assert.Equal(Paka.Action.PobraneUPO, s.Ostatnia_akcja);
                // GetUpoValJPK must return UPO text containing the reference number of the last
                // send.
                Assert.Contains("<NumerReferencyjny>" + s.Ostatnia_wysylka.numer_referencyjny + "</NumerReferencyjny>", s.GetUpoValJPK());

                // Signing cancelled: the chain stops there, though the earlier signed init is still held.
                JPKLib.xlib = null;
                // Clicking anuluj in the certificate window cancels signing, so ProcessJPK returns
                // false.
                new Okna().Na("X509Certificate2UI", f => Okna.Kliknij(f, "anuluj")).Prowadz(() => wynik = s.Processor.ProcessJPK());
                Assert.False(wynik);
            }
        }

        [Fact]
        public void SetCel_widoczny_w_kolumnie_Cel()
        {
            EntryPoint e = new EntryPoint();
            string cel = null;
            e.SetCel("Korekta 1");
            try
            {
                // Column 4 of the first row must show the value given to SetCel.
                new Okna().Na("Wizzard", f => { cel = Okna.Znajdz<ListView>(f, "listView1").Items[0].SubItems[4].Text; f.Close(); })
                    .Prowadz(() => e.DoModalJPK(Plik, Nazwa, "", Xsd));
            }
            finally
            {
                // SetCel(null) clears the value whether or not the dialog run succeeded.
                e.SetCel(null);
            }
            Assert.Equal("Korekta 1", cel);
        }
    }
}
