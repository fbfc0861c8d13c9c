/*
 * Command-line host that hands any leading option pairs to an EntryPoint, then runs the one
 * command named by the next argument with the remaining arguments. Most commands read the
 * declaration or JPK file as text. Where they take a save file, its current content (or "" if it
 * is absent) is passed in, and the returned state is written back through Zapisz. The process exit
 * code is 0 on success, 1 when no result comes back or ProcessJPK fails, and 2 for usage errors.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using Paka;

namespace PakaHost
{
    /// <summary>
    /// The host's part and no more: loads the library through EntryPoint (IPaka) and runs one
    /// command per call, with inputs read from files and results printed or written.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Printed to standard error by Blad for an unknown option, a missing command or an unknown
        /// command.
        /// </summary>
        const string Uzycie =
@"PakaHost [--tryb-domyslny true|false] [--cel TEKST] POLECENIE argumenty
  DoModal      rozliczenie.xml save.xml
  Create       rozliczenie.xml save.xml
  GetUpoVal    rozliczenie.xml save.xml iddekl UPO_nazwa
  DoModalJPK   jpk.xml save.xml schemat.xsd
  CreateJPK    jpk.xml save.xml
  GetUpoValJPK jpk.xml save.xml
  GetGUSData   NIP
  GetVATStatus NIP RRRR-MM-DD
  Serial       rozliczenie1.xml rozliczenie2.xml ...
  Bulk         arkusz.xsl save.xml rozliczenie1.xml rozliczenie2.xml ...
  Baza         ""connection string"" id_rozliczenia
  ProcessJPK   jpk.xml save.xml";

        [STAThread]
        static int Main(string[] args)
        {
            // One object serves both as the IPaka interface and, through the cast below, as
            // EntryPoint. The options are set on it before any command runs.
            IPaka paka = new EntryPoint();
            int i = 0;
            // Options are consumed in pairs, so each one needs a following value. For example,
            // with args "--cel X Create r.xml s.xml" the pair is consumed, i becomes 2, "Create"
            // is the command and a is {"r.xml","s.xml"}. A trailing lone "--cel" is taken as the
            // command and falls to the usage message.
            while (i + 1 < args.Length && args[i].StartsWith("--"))
            {
                if (args[i] == "--tryb-domyslny")
                    paka.SetTrybDomyslny(bool.Parse(args[i + 1]));
                else if (args[i] == "--cel")
                    paka.SetCel(args[i + 1]);
                else
                    return Blad();
                i += 2;
            }
            if (i >= args.Length)
                return Blad();
            string polecenie = args[i];
            // a holds only the arguments after the command, so a[0] is the first file for every
            // case below.
            string[] a = new string[args.Length - i - 1];
            Array.Copy(args, i + 1, a, 0, a.Length);
            // This cast cannot fail because paka was created as an EntryPoint. GetGUSData and
            // GetVATStatus are called through it.
            EntryPoint entry = (EntryPoint)paka;
            switch (polecenie)
            {
                case "DoModal":
                    return Zapisz(a[1], paka.DoModal(File.ReadAllText(a[0]), a[0], Czytaj(a[1])));
                case "Create":
                    return Zapisz(a[1], paka.Create(File.ReadAllText(a[0]), a[0], Czytaj(a[1])));
                case "GetUpoVal":
                    Console.WriteLine(paka.GetUpoVal(File.ReadAllText(a[0]), a[0], Czytaj(a[1]), a[2], a[3]));
                    return 0;
                case "DoModalJPK":
                    // The JPK commands pass only the file name, not the path it was given.
                    // DoModalJPK also gets the schema as a full path.
                    return Zapisz(a[1], paka.DoModalJPK(File.ReadAllText(a[0]), Path.GetFileName(a[0]), Czytaj(a[1]), Path.GetFullPath(a[2])));
                case "CreateJPK":
                    return Zapisz(a[1], paka.CreateJPK(File.ReadAllText(a[0]), Path.GetFileName(a[0]), Czytaj(a[1])));
                case "GetUpoValJPK":
                    Console.WriteLine(paka.GetUpoValJPK(File.ReadAllText(a[0]), Path.GetFileName(a[0]), Czytaj(a[1])));
                    return 0;
                case "GetGUSData":
                    Console.WriteLine(entry.GetGUSData(a[0]));
                    return 0;
                case "GetVATStatus":
                    Console.WriteLine(entry.GetVATStatus(a[0], a[1]));
                    return 0;
                case "Serial":
                    {
                        RCollection kolekcja = new RCollection(RCollection.CollectionType.Serial);
                        foreach (string plik in a)
                            kolekcja.Add(new Rozliczenie(File.ReadAllText(plik), plik, ""));
                        kolekcja.ShowDialog();
                        return 0;
                    }
                case "Bulk":
                    {
                        RCollection kolekcja = new RCollection(RCollection.CollectionType.Bulk);
                        // For Bulk, a[0] is the stylesheet and a[1] the save file, so the
                        // declarations start at index 2.
                        for (int k = 2; k < a.Length; k++)
                            kolekcja.Add(new Rozliczenie(File.ReadAllText(a[k]), a[k], ""));
                        // The combined declaration is built from the collection's output for the
                        // stylesheet. After the wizard closes, its save state is what gets
                        // written.
                        Rozliczenie zbiorcze = new Rozliczenie(kolekcja.GetBulkMotorData(a[0]), "zbiorcze", Czytaj(a[1]));
                        new Wizzard(zbiorcze).ShowDialog();
                        return Zapisz(a[1], zbiorcze.XmlSaveStr);
                    }
                case "Baza":
                    using (SqlConnection conn = new SqlConnection(a[0]))
                    {
                        // The connection is opened before the declaration loads from it and stays
                        // open until the wizard closes, when the using block disposes it.
                        conn.Open();
                        new Wizzard(new Rozliczenie(a[1], conn)).ShowDialog();
                        return 0;
                    }
                case "ProcessJPK":
                    {
                        JPKSupport support = new JPKSupport(File.ReadAllText(a[0]), Path.GetFileName(a[0]), Czytaj(a[1]));
                        bool wynik = support.Processor.ProcessJPK();
                        Console.WriteLine(wynik ? support.GetUpoValJPK() : "ProcessJPK: błąd");
                        // The save state is written even when processing failed; only the exit
                        // code shows the failure.
                        Zapisz(a[1], support.XmlSaveStr);
                        return wynik ? 0 : 1;
                    }
                default:
                    return Blad();
            }
        }

        static string Czytaj(string save)
        {
            // A missing save file counts as a first run and gives an empty state.
            return File.Exists(save) ? File.ReadAllText(save) : "";
        }

        static int Zapisz(string save, string wynik)
        {
            // A null result writes nothing, so an existing save file keeps its old content. An
            // empty string is still written.
            if (wynik == null)
            {
                Console.WriteLine("(brak wyniku)");
                return 1;
            }
            File.WriteAllText(save, wynik);
            Console.WriteLine("Zapisano " + save);
            return 0;
        }

        static int Blad()
        {
            Console.Error.WriteLine(Uzycie);
            return 2;
        }
    }
}
