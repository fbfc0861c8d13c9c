/*
 * Runs the settlement wizard against a SQL Server database reached through SqlConnection, with the
 * gateway service running beside it, and checks what Rozliczenie reads back afterwards. The first
 * test loads settlement "1" and drives Wizzard through creation, qualified signing, sending and
 * UPO download using a queue of Okna steps. It reloads the settlement once mid-way and once at the
 * end, so each stored action can be compared with the in-memory one. The second test checks that a
 * malformed id and an unknown id each show a message as well as throwing.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using Paka;
using Xunit;

namespace Paka.Tests
{
    /// <summary>
    /// Settlements from SQL Server (stubs/sqlserver.py with stubs/baza.json): Rozliczenie(id,
    /// SqlConnection) and the wizard on it, every action saved through spEDEKLARACJA.
    /// </summary>
    public class Baza
    {
        /// <summary>
        /// Pooling=false gives each SqlConnection its own physical connection, so closing it at the
        /// end of a test releases it instead of keeping it in the pool.
        /// </summary>
        const string Polaczenie = "Data Source=127.0.0.1,14330;Initial Catalog=Paka;User ID=paka;Password=paka;Pooling=false";

        /// <summary>Waits for the wizard's action button to read napis, then clicks it after the tick.</summary>
        static Func<List<Form>, bool> Akcja(string napis, Action<Form> przed = null)
        {
            // The predicate keeps returning false while there is no visible wizard, the button is
            // hidden or shows another label, or WizzardCtrl1 is disabled. Once all of these match,
            // it runs przed and queues the click, then returns true.
            return formy =>
            {
                Form f = formy.FirstOrDefault(x => x.Name == "Wizzard" && x.Visible);
                if (f == null)
                    return false;
                Button b = Okna.Znajdz<Button>(f, "btnAkcja");
                // Both conditions must hold before the click: the label must match exactly and
                // WizzardCtrl1 must be enabled again.
                if (!b.Visible || b.Text != napis || !f.Controls.Find("WizzardCtrl1", true)[0].Enabled)
                    return false;
                // przed runs before the click is queued, so whatever it sets on the form, such as
                // the signature kind, is in place when the button's handler runs.
                if (przed != null)
                    przed(f);
                f.BeginInvoke(new System.Action(b.PerformClick));
                return true;
            };
        }

        /// <summary>The user clicks the settlement's row in the list.</summary>
        static void Zaznacz(Form f)
        {
            ListView lv = Okna.Znajdz<ListView>(f, "listView1");
            // Clearing the selection and then setting it makes it really change even if the row
            // was already selected, so the list's selection handling runs.
            lv.Items[0].Selected = false;
            lv.Items[0].Selected = true;
        }

        [Fact]
        public void Kreator_zapisuje_kazda_akcje_i_odczytuje_ja_z_bazy()
        {
            Certyfikat.Przygotuj();
            Dane.Przygotuj();
            using (new Stub(14330, "sqlserver.py"))
            using (new Stub(18081, "bramka.py"))
            using (SqlConnection conn = new SqlConnection(Polaczenie))
            {
                conn.Open();
                // With a connection, Rozliczenie reads the row for this id. The checks below
                // expect exactly one non-null feeder, of type DbFeeder, and the person read from
                // the row.
                Rozliczenie r = new Rozliczenie("1", conn);
                JupiterFeeder[] f = r.feeders.Where(x => x != null).ToArray();
                Assert.Single(f);
                Assert.IsType<DbFeeder>(f[0]);
                Assert.Equal("JAN KOWALSKI", r.person);

                // This is filled inside the "Dalej >" step, after creation and before signing, so
                // it shows what the database held right after the create action was saved.
                Rozliczenie poUtworzeniu = null;
                Wizzard w = new Wizzard(r);
                Okna okna = new Okna()
                    .Na("Wizzard", Zaznacz)
                    .Krok(Akcja("Utwórz e-deklarację"))
                    .Krok(Akcja("Dalej >", x =>
                    {
                        poUtworzeniu = new Rozliczenie("1", conn);
                        ComboBox c = Okna.Znajdz<ComboBox>(x, "cmbRodzajPodpisu");
                        c.SelectedIndex = c.FindStringExact("Podpis kwalifikowany");
                    }))
                    .Krok(Akcja("Podpisz cyfrowo"))
                    .Krok(Certyfikat.Wybierz())
                    .Krok(Akcja("Wyślij podpisaną deklarację"))
                    .Krok(Akcja("Pobierz UPO"))
                    .Na("Wizzard", x => { if (Okna.Znajdz<Button>(x, "btnPokazXML").Text == "Pokaż UPO") x.Close(); else throw new Exception("brak UPO"); });
                // After the dialog closes, the assertion requires Pozostalo to be zero and no
                // message to have been shown, and it lists the messages if either check fails.
                okna.Prowadz(() => w.ShowDialog(), 60);
                Assert.True(okna.Pozostalo == 0 && okna.Komunikaty.Count == 0, string.Join("\n", okna.Komunikaty));

                JupiterFeeder u = poUtworzeniu.feeders.Single();
                Assert.Equal(Paka.Action.Utworzona, u.Ostatnia_akcja);
                Assert.Contains("PIT", u.Dane);

                // f[0] belongs to r, the object the wizard changed in memory. Each value matching
                // the freshly reread feeder therefore shows that the field was written back, along
                // with the final PobraneUPO action, the signing flag and the 200 UPO status.
                Rozliczenie r2 = new Rozliczenie("1", conn);
                JupiterFeeder g = r2.feeders.Single();
                Assert.Equal(Paka.Action.PobraneUPO, g.Ostatnia_akcja);
                Assert.Equal(f[0].Dane, g.Dane);
                // u was read right after creation, so equal Dane shows that signing, sending and
                // the UPO download left the declaration data unchanged.
                Assert.Equal(u.Dane, g.Dane);
                Assert.Equal(f[0].DaneDoWysylki, g.DaneDoWysylki);
                Assert.True(g.podpis_cyfrowy);
                Assert.Equal(f[0].Tryb_roboczy, g.Tryb_roboczy);
                Assert.Equal(f[0].Numer_referencyjny_wysylki, g.Numer_referencyjny_wysylki);
                Assert.Equal(f[0].Upo, g.Upo);
                Assert.Contains("Potwierdzenie", g.Upo);
                Assert.Equal("200", g.Ostatnia_wysylka.status_upo_nr);
            }
        }

        [Fact]
        public void Odrzucone_zapytanie_lub_brak_rozliczenia_pokazuje_komunikat_i_zglasza_wyjatek()
        {
            using (new Stub(14330, "sqlserver.py"))
            using (SqlConnection conn = new SqlConnection(Polaczenie))
            {
                conn.Open();
                Okna okna = new Okna();
                // The expected message names an nvarchar value failing conversion to int, so this
                // id reaches the server as a string and fails conversion there, which raises
                // SqlException.
                okna.Prowadz(() => Assert.Throws<SqlException>(() => new Rozliczenie("1 or 1=1", conn)));
                // Assert.Throws requires exactly System.Exception, not a derived type, when no
                // settlement has this id.
                okna.Prowadz(() => Assert.Throws<Exception>(() => new Rozliczenie("99", conn)));
                // Each failure must also have shown a message. The first is prefixed "Uwaga: " and
                // carries the exception type and the server's conversion text.
                Assert.True(okna.Komunikaty.Count == 2 && okna.Komunikaty[0].StartsWith("Uwaga: ") && okna.Komunikaty[0].Contains("SqlException") && okna.Komunikaty[0].Contains("Conversion failed when converting the nvarchar value '1 or 1=1' to data type int."), string.Join("\n", okna.Komunikaty));
                Assert.Contains("Nie znaleziono rozliczenia o id 99", okna.Komunikaty[1]);
            }
        }
    }
}
