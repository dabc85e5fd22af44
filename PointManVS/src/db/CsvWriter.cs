/*
 * Writes a list of rows to a CSV file whose columns follow a given header list. Save opens the
 * file and writes one quoted header line, then one line per row, looking up each cell by header
 * name. Columns named in a fixed set are written unquoted; every other value is quoted with its
 * inner quotes doubled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using PointManVS.utils;

namespace PointManVS.db
{
	public class CsvWriter
	{
		protected const string CSV_QUOTE = "\"";
		protected const string CSV_COMMA = ",";
		protected const string CSV_NEWLINE = "\r\n";
		/// <summary>
		/// Column names whose values go out unquoted. Only the keys are used; the values are empty.
		/// </summary>
		protected ListHash<string> m_oNumberFields;

		public CsvWriter ()
		{
			m_oNumberFields = new ListHash<string> ();
			m_oNumberFields.put ("Latitude", "");
			m_oNumberFields.put ("Longitude", "");
			m_oNumberFields.put ("Altitude", "");
			m_oNumberFields.put ("OBJECTID", "");
			m_oNumberFields.put ("POINTID", "");
		}

		/// <summary>
		/// Overwrites the file as UTF-8, which StreamWriter starts with a byte-order mark, and ends
		/// lines with CRLF. An empty row list leaves an empty file with no header. Any exception is
		/// logged and gives false.
		/// </summary>
		public bool Save (string oExportFile, List<string> aHeaderList, List<ListHash<string>> aParameterData)
		{
			try {
				using (StreamWriter oOutStream = new StreamWriter (oExportFile, false, Encoding.UTF8)) {
					if (aParameterData.Count > 0) {
						writeHeader (oOutStream, aHeaderList);
						for (int nItem = 0; nItem < aParameterData.Count; nItem++) {
							ListHash<string> oRow = aParameterData [nItem];
							writeRow (oOutStream, aHeaderList, oRow);
						}
					}
				}
			} catch (Exception e) {
				App.e ("CsvWriter.save", "File: " + oExportFile);
				App.e ("CsvWriter.save", e);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Doubles each quote character, so He said "hi" becomes He said ""hi"" inside the
		/// surrounding quotes.
		/// </summary>
		private string getCsvEscape (string szText)
		{
			return szText.
				Replace (CSV_QUOTE, "\"\"");
		}

		private bool writeHeader (StreamWriter oOutStream, List<string> aHeaderList)
		{
			try {
				StringBuilder oHeaderRow = new StringBuilder ();
				for (int nHeader = 0; nHeader < aHeaderList.Count; ++nHeader) {
					string szHeader = aHeaderList [nHeader];
					if (nHeader > 0) {
						oHeaderRow.Append (CSV_COMMA);
					}
					oHeaderRow.Append ("\"").Append (getCsvEscape (szHeader)).Append ("\"");
				}
				oHeaderRow.Append (CSV_NEWLINE);

				string szRow = oHeaderRow.ToString ();
				oOutStream.Write (szRow);
				return true;
			} catch (Exception e) {
				App.e ("CsvWriter.writeHeader", e);
			}
			return false;
		}

		private bool writeRow (StreamWriter oOutStream, List<string> aHeaderList, ListHash<string> aRow)
		{
			try {
				StringBuilder oDataRow = new StringBuilder ();
				for (int nHeader = 0; nHeader < aHeaderList.Count; ++nHeader) {
					string szHeader = aHeaderList [nHeader];
					if (nHeader > 0) {
						oDataRow.Append (CSV_COMMA);
					}

					string szData = aRow.get (szHeader);
					// A missing key leaves an empty cell between commas. Keys that are not in the
					// header list are never written.
					if (szData != null) {
						if (m_oNumberFields.containsKey (szHeader)) {
							oDataRow.Append (szData);
						} else {
							oDataRow.Append ("\"").Append (getCsvEscape (szData)).Append ("\"");
						}
					}
				}
				oDataRow.Append (CSV_NEWLINE);

				string szRow = oDataRow.ToString ();
				oOutStream.Write (szRow);
				return true;
			} catch (Exception e) {
				App.e ("CsvWriter.writeRow", e);
			}
			return false;
		}
	}
}
