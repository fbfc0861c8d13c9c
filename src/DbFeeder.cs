/*
 * Keeps a declaration handled by JupiterFeeder in step with SQL Server. WczytajZBazy loads one
 * tEDEKLARACJE row, joined to its settlement and settlement version, into the inherited fields and
 * rebuilds the sending list from that row. Each state-changing override (Utworz, Podpisz,
 * Autoryzuj, Wyslij, PobierzUPO) first lets the base class update those same fields, then writes
 * them back through the spEDEKLARACJA stored procedure. The inherited id field is the lookup key
 * for reading and is refreshed from the procedure's output after each save. Every command runs on
 * the connection given to the constructor, which this class never opens or closes.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Specialized;
using System.Windows.Forms;

namespace Paka
{
	public class DbFeeder : JupiterFeeder
	{
		/// <summary>
		/// Połączenie z bazą danych
		/// </summary>
		private SqlConnection conn;
		/// <summary>
		/// The two constructors differ only in whether the id or the XML node reaches the base; the
		/// other is passed as null. Both keep the connection, which every later query and save
		/// uses.
		/// </summary>
		public DbFeeder(SqlConnection sqlconn, System.Xml.XmlNode node, IRozliczenie parent) : base(null, node, parent)
		{
			this.conn = sqlconn;
		}

		public DbFeeder(SqlConnection sqlconn, string uniqueid, IRozliczenie parent) : base(uniqueid, null, parent)
		{
			this.conn = sqlconn;
		}

	
		/// <summary>
		/// Wczytuje wszystkie informacje na temat do treści deklaracji, opisu ostatniej wysyłki i statusu
		/// </summary>
		public void WczytajZBazy()
		{
			// Wyczyszczenie dotychczasowych informacji na temat wysyłek, ponownie wczytywane z bazy danych
			wysylki = new System.Collections.ArrayList();
			// Unless reading fails, the list holds exactly one Wysylka after this call, built from
			// the row or, when no row matches, from nulls.
			ostatnia_wysylka = null;
			string numer_referencyjny = null;
			string statusopis = null;
			string statusnr = null;
			bool roboczy = false;
			string upo = null;
			string data_utworzenia_wysylki = null;
			string status_upo_opis = null;
			string status_upo = null;
			// Columns are read by position, so each index used below must match its place in this
			// SELECT. Both dates come back as text in CONVERT style 120, the yyyy-mm-dd hh:mi:ss
			// form, not as DateTime.
			string sqlview = "SELECT " +
				"  ed.sNazwa, convert(varchar,ed.dtUtworzenia,120), convert(varchar,ed.dtModyfikacji,120), " +
				" ed.tDeklaracjaUtworzona, ed.tDeklaracjaWysylka, ed.iStatusNumer, ed.sStatusOpis, ed.sNumerReferencyjny, ed.tTrescUPO, " +
				" ed.sStatusElfina, ed.cTrybRoboczy, ed.sXSLT, ed.sId_edekl, ed.sOkres, ed.sPodatnik, ed.sCharakter, ed.cPodpis_cyfrowy, wr.c_podpis_cyfrowy, ro.c_charakter " +
				"FROM "+
				"  tEDEKLARACJE ed "+
				"  INNER JOIN tRozliczenia ro ON ed.id_rozliczenia = ro.id "+
				"  INNER JOIN tWERSJA_ROZLICZEN wr ON ro.id_wersji = wr.id "+
				"where ed.id=@id";
			SqlCommand cmd = new SqlCommand(sqlview, conn);
			// A null id is sent as DBNull; the WHERE clause then matches no row, Read returns
			// false and every inherited field keeps its previous value.
			cmd.Parameters.AddWithValue("@id", (object)this.id ?? System.DBNull.Value);
			SqlDataReader reader = null;
			try
			{
				reader = cmd.ExecuteReader();
				if (reader.Read())
				{
					nazwa = (reader.IsDBNull(0) ? null : reader.GetString(0));
					// The sending date prefers the modification time (column 2) and falls back to
					// the creation time (column 1); with both null it stays null.
					data_utworzenia_wysylki = (reader.IsDBNull(2) ? (reader.IsDBNull(1) ? null : reader.GetString(1)) : reader.GetString(2));
					dane = (reader.IsDBNull(3) ? null : reader.GetString(3));
					daneDoWysylki = (reader.IsDBNull(4) ? null : reader.GetString(4));
					statusnr = (reader.IsDBNull(5) ? null : reader.GetInt32(5).ToString());
					// The row holds only one status number and description, so the UPO status pair
					// starts as a copy of the general pair.
					status_upo = statusnr;
					statusopis = (reader.IsDBNull(6) ? null : reader.GetString(6));
					status_upo_opis = statusopis;
					numer_referencyjny = (reader.IsDBNull(7) ? null : reader.GetString(7));
					// A missing UPO becomes an empty string, not null, unlike the other text
					// columns.
					upo = (reader.IsDBNull(8) ? "" : reader.GetString(8));
					// The first letter is raised before AkcjaZOpisu maps the text, e.g.
					// autoryzowana becomes Autoryzowana; a null column passes an empty string.
					ostatnia_akcja = AkcjaZOpisu(reader.IsDBNull(9) ? "" : UppercaseFirst(reader.GetString(9)));
					// Draft mode is true only when the stored text starts with t; null or any
					// other first character gives false.
					roboczy =  (reader.IsDBNull(10) ? false : reader.GetString(10).ToCharArray()[0]=='t');
					tryb_roboczy = roboczy;
					// A null XSLT or declaration id becomes the literal pusty, so ZapiszDoBazy
					// later writes that text back instead of DBNull.
					xslt = (reader.IsDBNull(11)?"pusty":reader.GetString(11));
					id_edekl = (reader.IsDBNull(12)?"pusty":reader.GetString(12));
					// Period and taxpayer fall back to the parent settlement's values when the row
					// has none.
					okres = (reader.IsDBNull(13)?parent.dates:reader.GetString(13));
					podatnik = (reader.IsDBNull(14)?parent.person:reader.GetString(14));
                    // When the declaration has no type of its own, the settlement decides:
                    // c_charakter equal to k gives korekta; null or any other value gives
                    // pierwotne.
                    string charakter_rozliczenia = (reader.IsDBNull(18) ? "pierwotne" : (reader.GetString(18).Equals("k") ? "korekta" : "pierwotne"));
                    charakter = (reader.IsDBNull(15) ? charakter_rozliczenia : reader.GetString(15));
					// The signed flag is false only for null or exactly n; any other stored value
					// reads as true. ZapiszDoBazy writes it back as t or n.
					podpis_cyfrowy = (reader.IsDBNull(16)?false:(reader.GetString(16).Equals("n")?false:true));
					// This always takes the creation time, even when the sending date above used
					// the modification time.
					data_utworzenia = (reader.IsDBNull(1) ? null : reader.GetString(1));
				}
			}
			catch (System.Exception einner)
			{
				// On a read error no Wysylka is built from the fields left null.
				MessageBox.Show(einner.ToString());
				return;
			}
			finally
			{
				// Runs on success, on error and on the early return alike, so the reader does not
				// stay open on the shared connection, where it would block the next command.
				if (reader != null && !reader.IsClosed)
				{
					reader.Close();
				}
			}
			// The Wysylka is built from locals, so a missing row yields one with null reference
			// number, statuses, date and UPO, and draft mode false.
			Wysylka wyl = new Wysylka(numer_referencyjny, statusopis, statusnr, roboczy, upo, data_utworzenia_wysylki, status_upo_opis, status_upo);
			wysylki.Add(wyl);
			if (ostatnia_wysylka == null)
				ostatnia_wysylka = wyl;
			else
			{
				if(wyl.DateFromUpo.CompareTo(ostatnia_wysylka.DateFromUpo)>0)
					ostatnia_wysylka=wyl;
			}
		}

		/// <summary>
		/// Przeciążenie metody Autoryzuj, dodatkowo zapisuje informacje do bazy danych
		/// </summary>
		public override bool Autoryzuj(string daneaut)
		{
			// Every override runs the base state change first and saves only afterwards, so the
			// database always gets the new state even when the base returns false; a failed save
			// makes the result false.
			bool done = base.Autoryzuj (daneaut);
			// Authorization clears the signed flag before saving, so this save writes n to
			// @cPodpis_cyfrowy.
			this.podpis_cyfrowy = false;
			done = this.ZapiszDoBazy() && done;
			return done;
		}

		/// <summary>
		/// Przeciążenie metody PobierzUPO, dodatkowo zapisuje informacje do bazy danych
		/// </summary>
		public override bool PobierzUPO(string statusNr, string statusOpis, string upo)
		{
			bool done = base.PobierzUPO (statusNr, statusOpis, upo);
			done = this.ZapiszDoBazy() && done;
			return done;
		}

		/// <summary>
		/// Przeciążenie metody Podpisz, dodatkowo zapisuje informacje do bazy danych, oraz określa fakt, że deklaracji jest podpisana
		/// </summary>
		public override bool Podpisz(string danepodpisane)
		{
			bool done = base.Podpisz (danepodpisane);
			// Signing sets the flag before saving, so this save writes t to @cPodpis_cyfrowy.
			this.podpis_cyfrowy = true;
			done = this.ZapiszDoBazy() && done;
			return done;
		}
	
		/// <summary>
		/// Przeciążenie metody Utwórz, dodatkowo zapisuje informacje do bazy danych
		/// </summary>
		public override bool Utworz(string daneutw)
		{
			bool done = base.Utworz (daneutw);
			done = this.ZapiszDoBazy() && done;
			return done;
		}
	
		/// <summary>
		/// Przeciążenie metody Wyślij, dodatkowo zapisuje informacje do bazy danych
		/// </summary>
		public override bool Wyslij(string nrRef, string statusNr, string statusOpis)
		{
			bool done = base.Wyslij (nrRef, statusNr, statusOpis);
			done = this.ZapiszDoBazy() && done;
			return done;
		}

		/// <summary>
		/// Pusta, nie zapisuje informacji o ostatniej wysyłce
		/// </summary>
		protected override void LogSentAction()
		{
		}
	
		/// <summary>
		/// Zapisuje w bazie danych informacje na temat deklaracji i ostatniej wysyłki
		/// </summary>
		private bool ZapiszDoBazy()
		{

			// Maps the description of the last action to the verb sent as @sAkcja;
			// StringDictionary compares keys without regard to case. Złożona and PobraneUPO both
			// send pobierz UPO.
			StringDictionary actions = new StringDictionary();
			actions.Add("Utworzona", "utworz");
			actions.Add("Podpisana", "podpisz");
			actions.Add("Autoryzowana", "autoryzuj");
			actions.Add("Przetwarzana", "wyslij");
			actions.Add("Złożona", "pobierz UPO");
			actions.Add("PobraneUPO", "pobierz UPO");
			try
			{
				SqlCommand procedura = new SqlCommand("spEDEKLARACJA", conn);
				procedura.CommandType = CommandType.StoredProcedure;
				SqlParameter param = procedura.Parameters.Add("@id_rozliczenia", SqlDbType.Int);
				// The settlement id comes from the parent; the declaration id is sent only once
				// known and non-empty, otherwise DBNull.
				param.Value = Parent.Id;
				param = procedura.Parameters.Add("@id_edeklaracji", SqlDbType.Int);
				if(id!=null && id!="")
					param.Value = id;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sAkcja", SqlDbType.VarChar);
				if(this.OstatniaAkcjaOpis != null)
					param.Value = actions[this.OstatniaAkcjaOpis];
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@tdane", SqlDbType.NText);
				// Only after a create action is the plain declaration text (Dane) stored in
				// @tdane; after any other mapped action the prepared sending text (DaneDoWysylki)
				// is stored.
				if(this.OstatniaAkcjaOpis != null && actions[this.OstatniaAkcjaOpis].Equals("utworz"))
				{
					if(this.Dane != null)
						param.Value = this.Dane;
					else
						param.Value = System.DBNull.Value;
				}
				else
				{
					if(this.DaneDoWysylki != null)
						param.Value = this.DaneDoWysylki;
					else
						param.Value = System.DBNull.Value;
				}
				param = procedura.Parameters.Add("@sNazwa", SqlDbType.VarChar);
				if(this.nazwa != null)
					param.Value = this.nazwa;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sNumerReferencyjny", SqlDbType.VarChar);
				if(this.Numer_referencyjny_wysylki!=null)
					param.Value = this.Numer_referencyjny_wysylki;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@iStatusNumer", SqlDbType.Int);
				if(this.Ostatnia_wysylka!=null && this.Ostatnia_wysylka.status_nr!=null )
					param.Value = this.Ostatnia_wysylka.status_nr;
				else
					param.Value = System.DBNull.Value;
				// When the last Wysylka has a UPO status number it overwrites the general one
				// already set on @iStatusNumer, e.g. status_nr 301 with status_upo_nr 200 sends
				// 200; the description parameter below works the same way.
				if(this.Ostatnia_wysylka!=null && this.Ostatnia_wysylka.status_upo_nr!=null )
					param.Value = this.Ostatnia_wysylka.status_upo_nr;
				param = procedura.Parameters.Add("@sStatusOpis", SqlDbType.VarChar);
				if(this.Ostatnia_wysylka!=null && this.Ostatnia_wysylka.status_opis!=null)
					param.Value = this.Ostatnia_wysylka.status_opis;
				else
					param.Value = System.DBNull.Value;
				if(this.Ostatnia_wysylka!=null && this.Ostatnia_wysylka.status_upo_opis!=null)
					param.Value = this.Ostatnia_wysylka.status_upo_opis;
				param = procedura.Parameters.Add("@tTrescUPO", SqlDbType.NText);
				if(this.Ostatnia_wysylka!=null && this.Ostatnia_wysylka.Upo!=null)
					param.Value = this.Ostatnia_wysylka.Upo;
				else
					param.Value = System.DBNull.Value;
				// Draft mode is sent as t or DBNull, never n; WczytajZBazy reads anything but a
				// leading t as false, so both forms load back as intended.
				param = procedura.Parameters.Add("@cTrybRoboczy", SqlDbType.Char);
				if(this.Tryb_roboczy)
					param.Value = 't';
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sXSLT", SqlDbType.VarChar);
				if(xslt!=null)
					param.Value = xslt;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sId_edekl",SqlDbType.VarChar);
				if(id_edekl!=null)
					param.Value = id_edekl;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sOkres",SqlDbType.VarChar);
				if(okres!=null)
					param.Value = okres;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sPodatnik",SqlDbType.VarChar);
				if(podatnik!=null)
					param.Value = podatnik;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@sCharakter",SqlDbType.VarChar);
				if(charakter!=null)
					param.Value = charakter;
				else
					param.Value = System.DBNull.Value;
				param = procedura.Parameters.Add("@cPodpis_cyfrowy",SqlDbType.Char);
				if(podpis_cyfrowy)
					param.Value = 't';
				else
					param.Value = 'n';
				// The procedure returns the declaration id here; DBNull converts to an empty
				// string, which leaves id unchanged. A returned id is kept, so the next save
				// passes it as @id_edeklaracji.
				param = procedura.Parameters.Add("@idout", SqlDbType.Int);
				param.Direction = ParameterDirection.Output;
				procedura.ExecuteNonQuery();
				if(param.Value.ToString()!="") 
					id=param.Value.ToString();
				return true;
			}
			catch (SqlException se)
			{
				// Only SqlException is caught and shown; any other exception leaves this method
				// and reaches the caller of the override.
				string msg = "Przechwycono wyjątek " + se.GetType().ToString() + " o treści:\n" + se.Message;
				MessageBox.Show(msg, "Uwaga", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				return false;
			}
		}

		/// <summary>
		/// Raises only the first character and keeps the rest, e.g. wyslana becomes Wyslana; an
		/// empty string returns empty.
		/// </summary>
		private static string UppercaseFirst(string s)
		{
			// Sprawdza czy dany ciąg znaków jest pusty
			if (s.Equals(""))
			{
				return string.Empty;
			}
			// Zamienia pierwszy znak ciągu na duży
			return char.ToUpper(s[0]) + s.Substring(1);
		}
	}
}
