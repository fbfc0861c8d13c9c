using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

// Stand-ins listen on fixed ports and the dialog scripts see every open form: one test at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Paka.Tests
{
    /// <summary>
    /// Drives modal dialogs: while a modal call runs, a timer tries the current step of a script on
    /// the open forms; a step returns true when it has done its part. Message boxes met between
    /// steps are recorded (caption and text) and closed.
    /// </summary>
    class Okna
    {
        public readonly List<string> Komunikaty = new List<string>();
        readonly Queue<Func<List<Form>, bool>> kroki = new Queue<Func<List<Form>, bool>>();

        public Okna Krok(Func<List<Form>, bool> krok)
        {
            kroki.Enqueue(krok);
            return this;
        }

        /// <summary>Waits for a form of the given Name, then runs the action on it.</summary>
        public Okna Na(string nazwaFormy, Action<Form> akcja)
        {
            return Krok(formy =>
            {
                Form f = formy.FirstOrDefault(x => x.Name == nazwaFormy && x.Visible);
                if (f == null)
                    return false;
                akcja(f);
                return true;
            });
        }

        public int Pozostalo { get { return kroki.Count; } }

        /// <summary>Runs the modal call with the script; fails when it has not finished in time.</summary>
        public void Prowadz(System.Action modal, int limitSekund = 120)
        {
            DateTime koniec = DateTime.Now.AddSeconds(limitSekund);
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            bool zajety = false;
            timer.Tick += (s, e) =>
            {
                if (zajety)
                    return;
                zajety = true;
                try
                {
                    List<Form> formy = Application.OpenForms.Cast<Form>().ToList();
                    Form mb = formy.FirstOrDefault(f => f.GetType().FullName.Contains("MessageBox") && f.Visible);
                    if (mb != null && (kroki.Count == 0 || !kroki.Peek()(formy)))
                    {
                        Komunikaty.Add(mb.Text + ": " + TekstFormy(mb));
                        mb.Close();
                    }
                    else if (mb == null && kroki.Count > 0 && kroki.Peek()(formy))
                        kroki.Dequeue();
                    else if (mb != null)
                        kroki.Dequeue();
                    if (DateTime.Now > koniec)
                        foreach (Form f in formy)
                            f.Close();
                }
                finally
                {
                    zajety = false;
                }
            };
            timer.Start();
            try
            {
                modal();
            }
            finally
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        public static string TekstFormy(Control c)
        {
            // Mono's message box draws its text itself, kept in the field msgbox_text.
            System.Reflection.FieldInfo tekst = c.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            string t = tekst != null ? tekst.GetValue(c) + " " : "";
            foreach (Control k in c.Controls)
            {
                if (k is Label || k is TextBox)
                    t += k.Text + " ";
                t += TekstFormy(k);
            }
            return t.Trim();
        }

        public static T Znajdz<T>(Control w, string nazwa) where T : Control
        {
            Control[] c = w.Controls.Find(nazwa, true);
            if (c.Length == 0)
                throw new Exception("Brak kontrolki " + nazwa + " w " + w.Name);
            return (T)c[0];
        }

        public static void Kliknij(Control w, string nazwa)
        {
            Znajdz<Button>(w, nazwa).PerformClick();
        }
    }

    /// <summary>
    /// Starts a stand-in from stubs/ (a Python script) and waits until its port answers.
    /// </summary>
    class Stub : IDisposable
    {
        readonly Process proces;

        public static string Katalog(string nazwa)
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (d != null && !Directory.Exists(Path.Combine(d, nazwa)))
                d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            if (d == null)
                throw new Exception("Brak katalogu " + nazwa);
            return Path.Combine(d, nazwa);
        }

        public Stub(int port, string skrypt, params string[] argumenty)
        {
            ProcessStartInfo psi = new ProcessStartInfo("python3", "\"" + Path.Combine(Katalog("stubs"), skrypt) + "\" " + string.Join(" ", argumenty.Select(a => "\"" + a + "\"")));
            psi.UseShellExecute = false;
            proces = Process.Start(psi);
            DateTime koniec = DateTime.Now.AddSeconds(20);
            while (true)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", port))
                        return;
                }
                catch (SocketException)
                {
                    if (DateTime.Now > koniec || proces.HasExited)
                        throw new Exception("Stand-in " + skrypt + " nie wystartował");
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            if (!proces.HasExited)
                proces.Kill();
            proces.WaitForExit();
        }
    }

    /// <summary>
    /// Under dotnet test on Mono, Application.StartupPath is the SDK's test host folder, not the
    /// output folder: the data files the library reads from there are copied next to the host.
    /// </summary>
    static class Dane
    {
        public static void Przygotuj()
        {
            string z = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (Path.GetFullPath(Application.StartupPath) == Path.GetFullPath(z))
                return;
            IEnumerable<string> pliki = Directory.GetFiles(z, "*.xsl").Concat(new[] { "xsl", "skrypty" }
                .Where(k => Directory.Exists(Path.Combine(z, k))).SelectMany(k => Directory.GetFiles(Path.Combine(z, k), "*", SearchOption.AllDirectories)));
            foreach (string plik in pliki)
            {
                string cel = Path.Combine(Application.StartupPath, plik.Substring(z.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(cel));
                File.Copy(plik, cel, true);
            }
        }
    }

    /// <summary>
    /// Mono's certificate store in a temporary folder, with the signing certificate that
    /// stubs/certyfikat.sh makes and installs; once per test run.
    /// </summary>
    static class Certyfikat
    {
        static readonly object blokada = new object();
        static string katalog;

        public static string Przygotuj()
        {
            lock (blokada)
            {
                if (katalog != null)
                    return katalog;
                string xdg = Path.Combine(Path.GetTempPath(), "paka-xdg-" + Guid.NewGuid().ToString("N"));
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
                ProcessStartInfo psi = new ProcessStartInfo("bash", "\"" + Path.Combine(Stub.Katalog("stubs"), "certyfikat.sh") + "\" \"" + Path.Combine(xdg, "pliki") + "\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using (Process p = Process.Start(psi))
                {
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    if (p.ExitCode != 0)
                        throw new Exception("certyfikat.sh: " + p.ExitCode);
                }
                katalog = xdg;
                return katalog;
            }
        }

        /// <summary>A script step that picks the first certificate in the picker dialog.</summary>
        public static Func<List<Form>, bool> Wybierz()
        {
            return formy =>
            {
                Form f = formy.FirstOrDefault(x => x.Name == "X509Certificate2UI" && x.Visible);
                if (f == null)
                    return false;
                Okna.Kliknij(f, "ok");
                return true;
            };
        }
    }
}
