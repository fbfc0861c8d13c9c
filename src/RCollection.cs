/*
 * Gathers settlements for one of two modes fixed at construction. Serial shows them one after
 * another in a wizard. Bulk merges them into one combined settlement XML. Each mode-specific
 * method throws if the collection was built for the other mode. The bulk document wraps every
 * member's XmlString, with its XML declaration removed, inside MERGED_DATA. It repeats a generated
 * name and the first member's period in both the BULK and "all" decldata sections.
 */
using System;
using System.Collections.Generic;

namespace Paka{
	public class RCollection : IEnumerable<IRozliczenie>
	{
		private List<IRozliczenie> list;
		private CollectionType colType = CollectionType.Unknown;

		/// <summary>
		/// Only Serial and Bulk are accepted. Unknown, the field's default, is rejected here.
		/// </summary>
		public RCollection (CollectionType type) {
			list = new List<IRozliczenie> ();
			colType = type;
			if (type != CollectionType.Serial && type != CollectionType.Bulk)
				throw new Exception ("Incorrect collection type");
		}

		public void Add(IRozliczenie r){
			list.Add (r);
		}

		public IEnumerator<IRozliczenie> GetEnumerator() {
			return list.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
			return list.GetEnumerator();
		}
			
		public void ShowDialog (){
			if (colType != CollectionType.Serial)
				throw new Exception ("Incorrect collection type");
			// The wizard receives an array snapshot, so items added later are not shown. It is
			// disposed once the modal dialog returns.
			Wizzard wiz = new Wizzard (list.ToArray());
			wiz.ShowDialog ();
			wiz.Dispose ();

		}

		public int Count{
			get{ return list.Count;}
		}

		string GetBulkName(){
			int count = list.Count;
			// Polish plural: counts ending in 2, 3 or 4 take "deklaracje", others "deklaracji" (3
			// -> "3 deklaracje", 5 -> "5 deklaracji"); 12-14 end in 2-4 but get "deklaracji".
			int mod = count % 10; // modulo
			if ((mod == 2 || mod == 3 || mod == 4) && (count % 100 < 12 || count % 100 > 14))
				return count.ToString () + " deklaracje";
			return count.ToString () + " deklaracji";
		}

		/// <summary>
		/// The whole bulk takes the first member's period. With no members the date is empty.
		/// </summary>
		string GetBulkDate(){
			if (list.Count > 0)
				return list [0].dates;
			return "";
		}

		/// <summary>
		/// Requires Bulk mode and at least two members. The xslt argument is placed into the
		/// arkusz_xsl var exactly as given.
		/// </summary>
		public string GetBulkMotorData(string xslt){
			if (colType != CollectionType.Bulk)
				throw new Exception ("Incorrect collection type");
			if (list.Count < 2)
				throw new Exception ("Not enough items added for bulk collection");
			System.Text.StringBuilder bulk = new System.Text.StringBuilder();
			bulk.Append("<?xml version=\"1.0\"?>");
			bulk.Append("<rozl name=\"Jupiter 2015\" ver=\"0.0.111.0\" template=\"zbiorcze\">");
			bulk.Append("<wizpgqueue>");
			bulk.Append("<pgref name=\"End\"></pgref>");
			bulk.Append("</wizpgqueue>");
			bulk.Append("<rozldecldata>"); // start rozldecldata
			bulk.Append("<decldata name=\"BULK\">"); // start bulk decldata
			bulk.Append("<var name=\"BULK\" type=\"text\">1</var>");
			bulk.Append("<var name=\"formularz\" type=\"text\">Zbiorcze</var>");
			bulk.Append("<var name=\"fCel_zlozenia\" type=\"int\">1</var>");
			bulk.Append("<var name=\"arkusz_xsl\" type=\"text\">" + xslt + "</var>");
			bulk.Append("<var name=\"fPodatnik_Rodzaj\" type=\"text\">NOF</var>");
			bulk.Append("<var name=\"fPodatnik_Nazwa\" type=\"text\">" + GetBulkName() + "</var>");
			bulk.Append("<var name=\"fData\" type=\"text\">" + GetBulkDate() + "</var>");
			bulk.Append("<var name=\"autoryzacja\" type=\"text\">0</var>");
			bulk.Append("<MERGED_DATA>");
			foreach (IRozliczenie r in list) {
				string xml = r.XmlString;
				// A nested declaration would make the merged document invalid, so it is removed.
				// For example, "<?xml version=\"1.0\"?><rozl>…" becomes "<rozl>…". Text not
				// starting with "<?xml" is appended unchanged.
				int first = xml.IndexOf("?>");
				if (xml.StartsWith ("<?xml") && first > 0)
					xml = xml.Substring (first + 2);
				bulk.Append (xml);
			}
			bulk.Append("</MERGED_DATA>");
			bulk.Append("</decldata>"); // end bulk decldata
			// The "all" section repeats the name and date so readers of that section see the same
			// summary as the BULK section.
			bulk.Append("<decldata name=\"all\">"); // start bulk data
			bulk.Append("<var name=\"fPodatnik_Rodzaj\" type=\"text\">NOF</var>");
			bulk.Append("<var name=\"fPodatnik_Nazwa\" type=\"text\">" + GetBulkName() + "</var>");
			bulk.Append("<var name=\"fData\" type=\"text\">" + GetBulkDate() + "</var>");
			bulk.Append("</decldata>"); // end decldata
			bulk.Append("</rozldecldata>"); // end rozldecldata
			bulk.Append("</rozl>");
			return bulk.ToString ();
		}

		public enum CollectionType{
			Serial,
			Bulk,
			Unknown
		}
	}
}
