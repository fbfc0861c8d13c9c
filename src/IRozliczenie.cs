/*
 * Abstract base for a settlement record. It holds a display name, the person it concerns, a
 * readable period description, an id and the feeder array. Subclasses supply the settlement XML
 * through XmlString. The static GetDates turns raw period fields into Polish text using a fixed
 * priority: exact date, then a date range, then the period type "M" or "K", then a bare month,
 * quarter or year, and finally an empty string.
 */
using System;

namespace Paka{
    public abstract class IRozliczenie{
			public string name; // nazwa rozliczenia (odczyt z bazy)
			public string person; // podatnik lub osoba prowadząca sprawy lub  nazwa płatnika (w zależności od edeklaracji)
			public string dates; // opis okresu rozliczeniowego 
			protected string id;
			/// <summary>
			/// In the subclass shown, slots can be null (the "all" decldata, or one without a
			/// formularz var), so every loop over this array checks for null.
			/// </summary>
			internal JupiterFeeder[] feeders;

			public abstract string XmlString{
				get;
			}

			public string Id{
				get{ return id; }
			}

			/// <summary>
			/// For example, type "M" with month "3" gives "marzec" followed by the year. A
			/// non-numeric month, or an out-of-range one such as "13", throws inside the try and
			/// the raw text is used instead.
			/// </summary>
			public static string GetDates(string sMiesiac, string sRok, string sKwartal, string sDataOD, string sDataDO, string sData, string sOkres_Rodzaj){
				string[] miesiace = { "styczeń", "luty", "marzec", "kwiecień", "maj", "czerwiec", "lipiec", "sierpień", "wrzesień", "październik", "listopad", "grudzień" };
				string[] kwartaly = { "I", "II", "III", "IV" };
				// A non-empty exact date overrides every other field. A date range is used only
				// when both ends are non-empty.
				if (sData != null && sData.Length > 0)
					return sData;
				if (sDataOD != null && sDataDO != null && sDataOD.Length > 0 && sDataDO.Length > 0)
					return "od " + sDataOD + " do " + sDataDO;
				if (sOkres_Rodzaj != null && sOkres_Rodzaj.Equals ("M")) { // miesiąc
					string miesiac = "";
					try{
						int mies = int.Parse (sMiesiac);
						miesiac = miesiace [mies - 1];
					}catch (Exception) {
						miesiac = sMiesiac;
					}
					// Only a null year is skipped. An empty year still appends a trailing space.
					if (sRok != null)
						miesiac += " " + sRok;
					return miesiac;
				}
				if (sOkres_Rodzaj != null && sOkres_Rodzaj.Equals ("K")) { // kwartał
					string kwartal = "";
					try{
						int kw = int.Parse (sKwartal);
						kwartal = kwartaly [kw - 1] + " kwartał ";
					}catch (Exception) {
						kwartal = sKwartal;
					}
					if (sRok != null)
						kwartal += " " + sRok;
					return kwartal;
				}
				// jeśli nie ma okreslonego rodzaju okresu, szukamy miesiąca, lub kwartału
				if (sMiesiac != null && sMiesiac.Length > 0) {
					string miesiac = "";
					try{
						int mies = int.Parse (sMiesiac);
						miesiac = miesiace [mies - 1];
					}catch (Exception) {
						miesiac = sMiesiac;
					}
					if (sRok != null)
						miesiac += " " + sRok;
					return miesiac;
				}
				if (sKwartal != null && sKwartal.Length > 0) {
					string kwartal = "";
					try{
						int kw = int.Parse (sKwartal);
						kwartal = kwartaly [kw - 1] + " kwartał ";
					}catch (Exception) {
						kwartal = sKwartal;
					}
					if (sRok != null)
						kwartal += " " + sRok;
					return kwartal;
				}
				if (sRok != null) {
					return sRok;
				}
				// All fields are null or empty, so no period text is produced.
				return "";
			}


    }
}
