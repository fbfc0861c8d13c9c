using System;
using System.Drawing;
using System.Windows.Forms;

namespace Paka
{
	/// <summary>
	/// Okno postępu wyświetlane nad kreatorem podczas wykonywania akcji na wielu deklaracjach.
	/// </summary>
	class ProgressForm : Form
	{
		private ProgressBar progressBar;
		private Label lblOpis;
		private int licznik;
		private int ile;

		public ProgressForm()
		{
			progressBar = new ProgressBar();
			lblOpis = new Label();
			lblOpis.Dock = DockStyle.Top;
			lblOpis.Height = 24;
			lblOpis.TextAlign = ContentAlignment.MiddleLeft;
			progressBar.Dock = DockStyle.Bottom;
			progressBar.Name = "progressBar";
			Controls.Add(progressBar);
			Controls.Add(lblOpis);
			ClientSize = new Size(360, 56);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			ControlBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			Name = "ProgressForm";
		}

		/// <summary>
		/// Ustawia tytuł wg wykonywanej akcji i liczbę kroków, po czym pokazuje okno nad właścicielem.
		/// </summary>
		public void Init(Action action, int count, Control owner)
		{
			Text = NazwaAkcji(action);
			ile = count;
			licznik = 0;
			progressBar.Minimum = 0;
			progressBar.Maximum = Math.Max(count, 1);
			progressBar.Value = 0;
			lblOpis.Text = "0 z " + count;
			Form wlasciciel = owner as Form;
			if (owner != null)
			{
				Rectangle r = owner.RectangleToScreen(owner.ClientRectangle);
				Location = new Point(r.Left + (r.Width - Width) / 2, r.Top + (r.Height - Height) / 2);
			}
			if (wlasciciel != null)
				Show(wlasciciel);
			else
				Show();
			Refresh();
		}

		/// <summary>
		/// Przesuwa pasek postępu o jeden krok.
		/// </summary>
		public void Proceed()
		{
			if (licznik < ile)
				licznik++;
			progressBar.Value = Math.Min(licznik, progressBar.Maximum);
			lblOpis.Text = licznik + " z " + ile;
			Refresh();
		}

		/// <summary>
		/// Tytuł okna: wykonywana czynność wynika z ostatniej akcji deklaracji.
		/// </summary>
		public static string NazwaAkcji(Action action)
		{
			switch (action)
			{
				case Action.Nowa:
					return "Tworzenie deklaracji...";
				case Action.Utworzona:
					return "Podpisywanie / autoryzacja deklaracji...";
				case Action.Podpisana:
				case Action.Autoryzowana:
					return "Wysyłanie deklaracji...";
				case Action.Wyslana:
					return "Pobieranie UPO...";
				default:
					return "Przetwarzanie...";
			}
		}
	}
}
