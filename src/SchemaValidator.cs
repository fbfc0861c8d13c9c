/*
 * Validates an XML string against a single XSD file by reading it to the end through a validating
 * XmlReader. Errors and warnings from the handler, and exceptions from loading the schema or
 * parsing, all go into one message buffer. m_success is true only when that buffer stays empty.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Paka
{
	/// <summary>
	/// Sprawdza plik JPK względem schematu XSD; wynik w polach validation i m_success.
	/// </summary>
	class SchemaValidator
	{
		public string validation;
		public bool m_success;
		private StringBuilder bledy;

		public void Validate(string xml, string schemaPath)
		{
			bledy = new StringBuilder();
			// Reset on each call so a reused instance keeps no earlier result.
			m_success = false;
			try
			{
				XmlReaderSettings settings = new XmlReaderSettings();
				settings.ValidationType = ValidationType.Schema;
				// Warnings also reach the handler, so a warning alone makes the file invalid.
				settings.ValidationFlags |= XmlSchemaValidationFlags.ReportValidationWarnings;
				settings.Schemas.Add(null, schemaPath);
				settings.ValidationEventHandler += new ValidationEventHandler(ValidationHandler);
				using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
				{
					while (reader.Read())
					{
					}
				}
				// Reached only when no exception was thrown.
				m_success = bledy.Length == 0;
			}
			catch (XmlSchemaException ex)
			{
				bledy.AppendLine("Błąd schematu " + schemaPath + ": " + ex.Message);
			}
			catch (XmlException ex)
			{
				bledy.AppendLine("Błąd w linii " + ex.LineNumber + ", pozycja " + ex.LinePosition + ": " + ex.Message);
			}
			catch (Exception ex)
			{
				bledy.AppendLine("Błąd weryfikacji: " + ex.Message);
			}
			validation = m_success ? "Plik jest poprawny." : bledy.ToString();
		}

		private void ValidationHandler(object sender, ValidationEventArgs e)
		{
			bledy.AppendLine("Błąd w linii " + e.Exception.LineNumber + ", pozycja " + e.Exception.LinePosition + ": " + e.Message);
		}
	}
}
