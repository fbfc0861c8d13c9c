// Stand-in for X509Certificate2UI, whose SelectFromCollection throws NotImplementedException under
// Mono; compiled only where the OS is not Windows. A dialog lists the given certificates
// (subject, issuer, valid to) and returns the chosen one, or an empty collection on Cancel.
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace Paka
{
    static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection wybrane = new X509Certificate2Collection();
            using (Form dlg = new Form())
            {
                dlg.Text = title;
                dlg.Name = "X509Certificate2UI";
                dlg.ClientSize = new Size(560, 300);
                dlg.StartPosition = FormStartPosition.CenterScreen;
                Label label = new Label() { Text = message, Dock = DockStyle.Top };
                ListView lista = new ListView() { Name = "lista", View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill };
                lista.MultiSelect = selectionFlag == X509SelectionFlag.MultiSelection;
                lista.Columns.Add("Wystawiony dla", 200);
                lista.Columns.Add("Wystawiony przez", 200);
                lista.Columns.Add("Ważny do", 120);
                foreach (X509Certificate2 cert in certificates)
                {
                    ListViewItem item = new ListViewItem(new string[] { cert.GetNameInfo(X509NameType.SimpleName, false), cert.GetNameInfo(X509NameType.SimpleName, true), cert.NotAfter.ToString("yyyy-MM-dd") });
                    item.Tag = cert;
                    lista.Items.Add(item);
                }
                FlowLayoutPanel przyciski = new FlowLayoutPanel() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
                Button anuluj = new Button() { Name = "anuluj", Text = "Anuluj", DialogResult = DialogResult.Cancel };
                Button ok = new Button() { Name = "ok", Text = "OK", DialogResult = DialogResult.OK };
                przyciski.Controls.Add(anuluj);
                przyciski.Controls.Add(ok);
                dlg.Controls.Add(lista);
                dlg.Controls.Add(label);
                dlg.Controls.Add(przyciski);
                dlg.AcceptButton = ok;
                dlg.CancelButton = anuluj;
                if (lista.Items.Count > 0)
                    lista.Items[0].Selected = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                    foreach (ListViewItem item in lista.SelectedItems)
                        wybrane.Add((X509Certificate2)item.Tag);
            }
            return wybrane;
        }
    }
}
