/*
 * Exposes an interop entry point (fixed Guid, IPaka interface) through which a host works with two
 * kinds of objects: Rozliczenie built from exporty text and JPKSupport built from JPK content. The
 * modal and Create methods build a fresh object from the passed strings each call, optionally show
 * a Wizzard dialog over it, and return its XmlSaveStr. The GetUpo methods instead reuse one static
 * cached object per kind, keyed only by oldSave. Flags set through SetCel and SetTrybDomyslny are
 * static, so they affect every instance.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Paka
{
    [Guid("712CFAE3-F65A-3BD3-9373-5BCD3FEF2608")]
    public class EntryPoint : IPaka
    {
        /// <summary>
        /// Cached object for GetUpoVal; being static it is shared by every EntryPoint instance, and
        /// oldSaveBuf records the oldSave it was built from.
        /// </summary>
        private static Rozliczenie rozlBuf;
        private static string oldSaveBuf;

        /// <summary>
        /// Same caching pair, used by GetUpoValJPK.
        /// </summary>
        private static JPKSupport JPKBuf;
        private static string oldSaveJPKBuf;

        public EntryPoint()
        {
        }

        public string GetGUSData(string NIP)
        {
            Services s = new Services();
            return s.GetGUSData(NIP);
        }

        public string GetVATStatus(string NIP, string Data)
        {
            Services s = new Services();
            return s.GetVATStatus(NIP, Data);
        }

        public void SetCel(string cel)
        {
            JPKSupport.celPobrany = cel;
        }

        public string DoModalJPK(string JPKContent, string JPKName, string OldSave, string SchemaPath)
        {
            JPKSupport rozliczenie = new JPKSupport(JPKContent, JPKName, OldSave);
            
            Wizzard wizzard = new Wizzard(rozliczenie, SchemaPath);
            // ShowDialog blocks until the wizard closes, so XmlSaveStr is read from the object's
            // state after the dialog.
            wizzard.ShowDialog();
            wizzard.Dispose();

            return rozliczenie.XmlSaveStr;
        }
        public string CreateJPK(string JPKContent, string JPKName, string oldSave)
        {
            JPKSupport rozliczenie = new JPKSupport(JPKContent, JPKName, oldSave);
            rozliczenie.Ostatnia_akcja = Action.Utworzona;
            return rozliczenie.XmlSaveStr;
        }
        public string GetUpoValJPK(string JPKContent, string JPKName, string oldSave)
        {
            // Rebuilt only when nothing is cached or oldSave differs; a call with the same oldSave
            // but different JPKContent or JPKName reuses the old object.
            if (JPKBuf == null || oldSaveJPKBuf != oldSave)
            {
                JPKBuf = new JPKSupport(JPKContent, JPKName, oldSave);
                oldSaveJPKBuf = oldSave;
            }

            return JPKBuf.GetUpoValJPK();
        }

        public string DoModal(string exporty, string name, string oldSave)
        {
            Rozliczenie rozliczenie = new Rozliczenie(exporty, name, oldSave);
            if (rozliczenie.IsReady())
            {
                Wizzard wizzard = new Wizzard(rozliczenie);
                wizzard.ShowDialog();
                wizzard.Dispose();
            }
            else
            {
                // Returns null without showing the dialog when the object is not ready.
                return null;
            }

            return rozliczenie.XmlSaveStr;
        }

        public string Create(string exporty, string name, string oldSave)
        {
            Rozliczenie rozliczenie = new Rozliczenie(exporty, name, oldSave);
            if (rozliczenie.IsReady())
            {
                if (rozliczenie.CreateAll())
                {
                    return rozliczenie.XmlSaveStr;
                }
                else
                {
                    // Null covers both a not-ready object and a failed CreateAll, so the caller
                    // cannot tell them apart.
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        public void SetTrybDomyslny(bool val)
        {  
            Paka.JupiterFeeder.trybDomyslny = val;
            Paka.JPKSupport.trybDomyslny = val;
            Paka.JPKSupport.ukryj_testowy = true;
            Paka.JupiterFeeder.ukryj_testowy = false;

            // ukryj_testowy was just set true, so this branch always runs and
            // JPKSupport.trybDomyslny ends true whatever val is; only JupiterFeeder keeps val.
            if (Paka.JPKSupport.ukryj_testowy)
                Paka.JPKSupport.trybDomyslny = true;
        }

        public string GetUpoVal(string exporty, string name, string oldSave, string iddekl, string tagname)
        {
            if (tagname.StartsWith("UPO_"))
            {
                if (rozlBuf == null || oldSaveBuf != oldSave)
                {
                    rozlBuf = new Rozliczenie(exporty, name, oldSave);
                    oldSaveBuf = oldSave;
                }
                // A blank or whitespace-only iddekl is treated as null, so "  " becomes null.
                if (iddekl != null && iddekl.Trim().Length == 0)
                    iddekl = null;

                // Strips the four-character prefix: "UPO_X" asks the cached object for "X".
                return rozlBuf.GetUpoVal(iddekl, tagname.Substring(4));
            }
            else
            {
                // Any other tag name gets this fixed message rather than null.
                return "Zła nazwa zmiennej";
            }
        }
    }
}
