/*
 * Packages a set of placemarks for sending, as an HTML message body plus optional attachment
 * files, on a background task. OnPreExecute turns the attachment tokens into flags and shows a
 * progress dialog. RunInBackground wipes the send folder, loads every project feature when a whole
 * project is sent, and writes one body section per feature while downloading its files through
 * OnNextFile. That loop also fills m_oReportCache and m_oPropCache, which buildExportData and the
 * KML writer read afterwards, so the loop must run before any export. A header-only run stops
 * after the loop, and OnPostExecute hands m_oSendData to the callback.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using PointManVS.db;
using PointManVS.model;
using PointManVS.utils;
using PointManVS.json;

namespace PointManVS.ui
{
	public class SendAsync : AsyncTask
	{
		/// <summary>
		/// OnPostExecute invokes this with true and m_oSendData on success. On failure it passes
		/// false and whatever m_oSendData holds, which is null if the background run stopped before
		/// assigning it.
		/// </summary>
		public delegate void SendAsync_OnSendAsyncComplete(bool bOK, SendAsyncData oData);

		protected ProjectData								m_oProject;
		/// <summary>
		/// Search reports keyed by report ID. They are filled in the RunInBackground loop and read
		/// by buildExportData and the KML writer.
		/// </summary>
		protected ListHash<SearchReport>					m_oReportCache;
		/// <summary>
		/// Result rows keyed by placemark ID. Element n of a row is the value for column n of the
		/// matching report's m_aUpdate list.
		/// </summary>
		protected ListHash<JSONArray>						m_oPropCache;
		protected ProgressDlg								m_oProgDlg;
		/// <summary>
		/// Features to send. In project mode GetProjectOverlays appends every feature it reads to
		/// this same list.
		/// </summary>
		protected List<PlaceMarkData>						m_aSendOverlays;
		/// <summary>
		/// Tokens such as "body", "files", "kmz", "kml", "shp" and "csv". They are matched exactly
		/// and case-sensitively in OnPreExecute, and unknown tokens are ignored.
		/// </summary>
		protected List<string>								m_aAttachmentTypes;
		protected SendAsync_OnSendAsyncComplete				m_oCallback;
		protected bool										m_bAttachPDFandImages				= false;
		protected bool										m_bAttachKMZ						= false;
		protected bool										m_bAttachKML						= false;
		protected bool										m_bAttachShapefile					= false;
		protected bool										m_bAttachCsv						= false;
		protected bool										m_bAttachExcel						= false;
		/// <summary>
		/// The constructor overrides this default: it is off for project sends and on otherwise,
		/// and a "body" token turns it back on.
		/// </summary>
		protected bool										m_bAttachVerboseEmailText			= true;
		protected string									m_szSendTitle						= "";
		/// <summary>
		/// Set only in header-only mode. A normal send passes null through to SendAsyncData.
		/// </summary>
		protected List<string>								m_aCsvHeaderList					= null;
		protected string									m_szBaseFileName					= "";
		protected string 									m_szProgFileName					= "";
		protected bool										m_bBuildHeadersOnly					= false;
		protected bool										m_bSendProject						= false;
		/// <summary>
		/// Copied from settings in OnPreExecute and passed to every getDisplayUoMTxt call, so a
		/// settings change mid-run has no effect.
		/// </summary>
		protected int 										m_nUnitOfMeasure					= 0;
		/// <summary>
		/// Column names that addHeader refuses in CSV mode. Because addColumn needs the header,
		/// those columns also never receive data.
		/// </summary>
		protected ListHash<bool>							m_oIgnoreCsvColumnsHash;
		protected string 									m_szEpsgWKT							= "";
		protected bool										m_bShpIncludePrj 					= false;
		/// <summary>
		/// A "send" folder under the cache directory. It is deleted and recreated at the start of
		/// each run, so files from an earlier send do not survive.
		/// </summary>
		protected string 									m_szSendDir							= "";
		protected SendAsyncData								m_oSendData;

		/// <summary>
		/// Only stores its arguments and builds paths; no files are touched until RunInBackground.
		/// </summary>
		public SendAsync(ProjectData oProject, 
						List<PlaceMarkData> aSendOverlays,
						List<string> aAttachmentTypes,
						bool bBuildHeadersOnly,
						bool bSendProject,
						string szBaseFileName,
						ListHash<bool> oIgnoreCsvColumnsHash, 
						bool bShpIncludePrj, 
						string szEpsgWKT, 
						SendAsync_OnSendAsyncComplete oCallback)
		{
			this.m_oProject = oProject;
			this.m_aSendOverlays = aSendOverlays;
			this.m_aAttachmentTypes = aAttachmentTypes;
			// The file name is sanitised once here. Example: "My Site #3" becomes "My_Site_3",
			// because the space and the run " #" each collapse to a single underscore.
			this.m_szBaseFileName = toFileName(szBaseFileName);
			this.m_bShpIncludePrj = bShpIncludePrj;
			this.m_szEpsgWKT = szEpsgWKT;
			this.m_bSendProject = bSendProject;
			// The verbose body is off for project sends by default, but OnPreExecute re-enables it
			// if a "body" token is present.
			this.m_bAttachVerboseEmailText = !m_bSendProject;
			this.m_bBuildHeadersOnly = bBuildHeadersOnly;
			this.m_oIgnoreCsvColumnsHash = oIgnoreCsvColumnsHash;
			this.m_oCallback = oCallback;
			m_oReportCache = new ListHash<SearchReport>();
			m_oPropCache = new ListHash<JSONArray>();

			AppData oAppData = AppData.get();

			//	build temp send dir --
			this.m_szSendDir = Path.Combine(oAppData.getTopCacheDir(), "send");
		}
		
		/// <summary>
		/// Each run of characters other than ASCII letters, digits and underscore becomes one
		/// underscore. A null argument makes Regex.Replace throw.
		/// </summary>
		protected string toFileName(string sz)
		{
			return Regex.Replace(sz, @"[^a-zA-Z0-9_]+", "_", RegexOptions.Compiled);
		}

		//////////////////////////////////////////////////////////////////
		//
		//////////////////////////////////////////////////////////////////

		protected override void OnPreExecute()
		{
			// Runs before the background work. If anything here throws, the error is logged and
			// any flags not yet set stay false, so the run continues with fewer attachments.
			try
			{
				AppSettings oSettings = App.get().getAppSettings();
				// The value is read once here so that the background thread does not touch
				// settings.
				m_nUnitOfMeasure = oSettings.m_nUnitOfMeasure;
				m_oProgDlg = new ProgressDlg();
				m_oProgDlg.Show("Building Attachments");

				// Duplicate tokens are harmless, since each one only sets a flag to true.
				for (int n = 0; n < this.m_aAttachmentTypes.Count; n++)
				{
					if (this.m_aAttachmentTypes[n] == "body")
					{
						this.m_bAttachVerboseEmailText = true;
					}
					else if (this.m_aAttachmentTypes[n] == "files")
					{
						this.m_bAttachPDFandImages = true;
					}
					else if (this.m_aAttachmentTypes[n] == "kmz")
					{
						this.m_bAttachKMZ = true;
					}
					else if (this.m_aAttachmentTypes[n] == "kml")
					{
						this.m_bAttachKML = true;
					}
					else if (this.m_aAttachmentTypes[n] == "shp")
					{
						this.m_bAttachShapefile = true;
					}
					else if (this.m_aAttachmentTypes[n] == "csv")
					{
						this.m_bAttachCsv = true;
					}
				}
			}
			catch (Exception oEx)
			{
				App.e("SendAsync.onPreExecute", oEx);
			}
		}

		protected void UpdateProg(string szMsg)
		{
			// Progress calls come from the background thread, so the dialog update is queued to
			// the UI thread and the caller does not wait. An exception inside the queued update,
			// including one from a dialog that was never created, is logged rather than thrown.
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				try
				{
					m_oProgDlg.Update(szMsg);
				}
				catch (Exception oEx)
				{
					App.e("SendAsync.UpdateProg", oEx);
				}
			});
		}

		/// <summary>
		/// Keeps the header list unique and in first-seen order, which fixes the column order of
		/// the output. The ignore hash is consulted only for CSV, so shapefile output keeps those
		/// columns.
		/// </summary>
		protected void addHeader(List<string> aHeaderList, string szHeader, bool bCSV)
		{
			if (aHeaderList.Contains(szHeader))
				return;
			if (bCSV &&  null != m_oIgnoreCsvColumnsHash  &&  m_oIgnoreCsvColumnsHash.containsKey(szHeader))
				return;
			aHeaderList.Add(szHeader);
		}

		/// <summary>
		/// A value is stored only when its header is already listed, so callers must call addHeader
		/// first. A null row, as in header-only mode, is silently skipped.
		/// </summary>
		protected void addColumn(List<string> aHeaderList, ListHash<string> aRow, string szHeader, string szData)
		{
			if (!aHeaderList.Contains(szHeader)  ||  null == aRow)
				return;
			aRow.put(szHeader, szData);
		}

		/// <summary>
		/// Builds column headers and row data for one export pass. Each point feature gives one
		/// row. For a line or polygon, a non-CSV pass adds one feature row, then every pass that
		/// keeps it adds one row per vertex of its first part. The flags choose the geometry kinds,
		/// and bPedigree also lets lines and polygons through for per-vertex pedigree rows. Report
		/// columns come from the caches filled by RunInBackground. Exceptions are logged, which
		/// leaves partly built output.
		/// </summary>
		protected void buildExportData(List<string> aHeaderList, List<ListHash<string>> aaParameterData, bool bPoints, bool bLines, bool bPoly, bool bPedigree, bool bCSV, bool bShape)
		{
			try
			{
				// nPoly counts features that pass the filters and becomes the CSV OBJECTID.
				// nVertice numbers pedigree vertex rows across all features in the pass, starting
				// at 1.
				int nPoly								= 0;
				int nVertice 							= 0;
				// When true, pedigree metadata is limited to the seven keys listed in the metadata
				// loop below.
				bool bPointMass 						= App.get().isPointManFree();

				// The fixed headers are added before any property header, so a CSV line pass
				// starts with OBJECTID, POINTID, Place Mark ID, Title, Type, Latitude, Longitude,
				// Altitude.
				if (bCSV)
				{
					addHeader(aHeaderList, "OBJECTID", bCSV);
					if (bLines || bPoly)	//	not for points
						addHeader(aHeaderList, "POINTID", bCSV);
				}
				addHeader(aHeaderList, "Place Mark ID",		bCSV);
				addHeader(aHeaderList, "Title", 			bCSV);
				addHeader(aHeaderList, "Type",				bCSV);
				addHeader(aHeaderList, "Latitude", 			bCSV);
				addHeader(aHeaderList, "Longitude", 		bCSV);
				addHeader(aHeaderList, "Altitude",			bCSV);

				for (int p = 0; p < m_aSendOverlays.Count; p++)
				{
					PlaceMarkData oData			= m_aSendOverlays[p];
					GeoSource oSource			= m_oProject.getSource(oData.m_szTableID);

					// Example: a pedigree pass (false, false, false, true) skips points but keeps
					// lines and polygons. A points-only pass skips both lines and polygons.
					if (oData.isPoint() && !bPoints)
						continue;
					if ((oData.isLine() && !bLines) && !bPedigree)
						continue;
					if ((oData.isPoly() && !bPoly) && !bPedigree)
						continue;

					nPoly++;

					ListHash<string> aDataHash 		= new ListHash<string>();
					ListHash<string> oProp			= oData.m_oProp;
					// The source's m_oHiddenProps is used here only as an exclusion set, just like
					// oHideProps.
					ListHash<string> oShowProps		= oSource.m_oHiddenProps;
					ListHash<string> oHideProps		= m_oProject.getHiddenPropHash(oData);
					ListHash<string> oDefaults		= m_oProject.getDefaultPropHash(oData);
					ListHash<string> oPedProp		= oData.getPedigreeHash();
					ListHash<string> oHidePedProp	= oData.getPedigreeHiddenHash();
					string szPlaceMarkID			= oData.m_szPlaceMarkID;

					//
					if (bCSV)
						addColumn(aHeaderList, aDataHash, "OBJECTID", nPoly.ToString());
					addColumn(aHeaderList, aDataHash, "Place Mark ID", szPlaceMarkID);

					// Ordinary properties: hidden and pedigree keys are skipped, and so are empty
					// values unless the key has a default.
					for (int n = 0; n < oProp.size(); n++)
					{
						string szPropKey				= oProp.getKey(n);
						string szPropValue				= oProp.get(szPropKey);

						if (oShowProps.containsKey(szPropKey)  ||  oHideProps.containsKey(szPropKey)  ||  oPedProp.containsKey(szPropKey))
							continue;
						if (szPropValue.Length == 0 && !oDefaults.containsKey(szPropKey))
							continue;

						szPropValue = PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szPropKey, szPropValue);

						// A header is added only when the feature's own kind is being exported, or
						// in a CSV pedigree pass. In other passes the value is kept only if an
						// earlier feature already created that column.
						if ((oData.isPoint() && bPoints) || (oData.isLine() && bLines)  ||  (oData.isPoly() && bPoly)  ||  (bCSV && bPedigree))
							addHeader(aHeaderList, szPropKey, bCSV);
						addColumn(aHeaderList, aDataHash, szPropKey, szPropValue);
					}

					//	Title
					string szTitle					= aDataHash.get("Title");
					// Falls back to the feature name when no Title property produced a value.
					if (szTitle == null || szTitle.Length == 0)
						addColumn(aHeaderList, aDataHash, "Title", oData.m_szName);

					//	File
					if (oData.m_oFileList != null  && oData.m_oFileList.size() > 0)
					{
						// All attached file names joined into one column, for example "a.jpg;
						// b.pdf".
						string szFilesKey			= "Files";
						string szFileValue			= "";
						for (int n = 0; n < oData.m_oFileList.size(); n++)
						{
							if (n > 0)
								szFileValue			+= "; ";
							szFileValue				+= oData.m_oFileList.get(n).m_szFileName;
						}
						if ((oData.isPoint() && bPoints) || (oData.isLine() && bLines)  ||  (oData.isPoly() && bPoly)  ||  (bCSV && bPedigree))
							addHeader(aHeaderList, szFilesKey, bCSV);
						addColumn(aHeaderList, aDataHash, szFilesKey, szFileValue);
					}

					//	ID
					string szSRID					= oProp.get("SearchReportID");
					if (szSRID == null || szSRID.Length == 0)
					{
						if (oData.m_oAwsAttr != null  &&  oData.m_oAwsAttr.size() > 0  &&  oData.m_oAwsProp != null)
							szSRID					= oData.m_oAwsProp.get("component id");
					}

					//	Add Report Attribs
					if (szSRID != null  &&  szSRID.Length > 0)
					{
						SearchReport oReport		= m_oReportCache.get(szSRID);
						JSONArray oRow				= m_oPropCache.get(szPlaceMarkID);
						// Both cache entries are needed. They exist only after the RunInBackground
						// loop, so an earlier call yields no report columns.
						if (oReport != null  &&  oRow != null)
						{
							for (int n = 0; n < oReport.m_aUpdate.size(); n++)
							{
								SearchReportUpdateColumn oCol	= oReport.m_aUpdate.get(n);
								string szPropKey				= oCol.m_szName;
								string szPropValue				= JsonUtils.getString(oRow, n);
								// Only columns marked for display are exported, yet n still
								// advances for hidden columns, which keeps the row values aligned
								// with the columns.
								if (oCol.m_nDisplay == SearchReportColumnBase.DISPLAY_SHOW)
								{
									if (oCol.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH || oCol.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST)
									{
										// Picklist values keep the text after the first '^'. For
										// example "12^Oak" becomes "Oak"; with no '^', or a '^' at
										// index 0, the value is unchanged.
										int nCut = szPropValue.IndexOf('^');
										if (nCut > 0)
											szPropValue = szPropValue.Substring(nCut + 1);
									}
									// Unlike the property headers, report headers are not added by
									// a CSV pedigree pass.
									if ((oData.isPoint() && bPoints) || (oData.isLine() && bLines)  ||  (oData.isPoly() && bPoly))
										addHeader(aHeaderList, szPropKey, bCSV);
									addColumn(aHeaderList, aDataHash, szPropKey, szPropValue);
								}
							}
						}

					}

					//	Metadata
					for (int n = 0; n < oProp.size(); n++)
					{
						string szPropKey				= oProp.getKey(n);
						string szPropValue				= oProp.get(szPropKey);

						if (oShowProps.containsKey(szPropKey)  ||  oHideProps.containsKey(szPropKey))
							continue;

						if (!oPedProp.containsKey(szPropKey)  ||  oHidePedProp.containsKey(szPropKey))
							continue;

						if (szPropValue.Length == 0 && !oDefaults.containsKey(szPropKey))
							continue;

						szPropValue = PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szPropKey, szPropValue);

						// bPointMass mode keeps only User, Latitude, Longitude, Rcvr Type, Device,
						// Created and Version.
						if (bPointMass)
						{
							if (szPropKey.Equals("User") || szPropKey.Equals("Latitude") || szPropKey.Equals("Longitude")
								|| szPropKey.Equals("Rcvr Type") || szPropKey.Equals("Device") || szPropKey.Equals("Created") || szPropKey.Equals("Version"))
							{
								if ((oData.isPoint() && bPoints) || (oData.isLine() && bLines)  ||  (oData.isPoly() && bPoly)  ||  (bCSV && bPedigree))
									addHeader(aHeaderList, szPropKey, bCSV);
								addColumn(aHeaderList, aDataHash, szPropKey, szPropValue);
							}
						}
						else
						{
							if ((oData.isPoint() && bPoints) || (oData.isLine() && bLines)  ||  (oData.isPoly() && bPoly)  ||  (bCSV && bPedigree))
								addHeader(aHeaderList, szPropKey, bCSV);
							addColumn(aHeaderList, aDataHash, szPropKey, szPropValue);
						}
					}

					////////////////////////////////////////////////////////////////////////
					// shp and excel
					// build geo
					////////////////////////////////////////////////////////////////////////
					//	if point altitude & epsg
					//	if line or poly - each vertex
					////////////////////////////////////////////////////////////////////////

					if(oData.isPoint())
					{
						string szGpsEpsg			= oProp.get("GPS EPSG");
						bool bGPSHDT				= (szGpsEpsg != null && (szGpsEpsg.Length > 0) && (bCSV || bShape));

						if (bGPSHDT)
						{
							//	GPS
							aDataHash.put("Latitude",		oProp.get("GPS Latitude"));
							aDataHash.put("Longitude",		oProp.get("GPS Longitude"));
						}
						else
						{
							GeoPointEx oGeoPoint			= oData.m_aGeoList[0][0];
							aDataHash.put("Latitude",		oGeoPoint.getLat().ToString());
							aDataHash.put("Longitude",		oGeoPoint.getLon().ToString());
						}

						//	aAlt
						string szAltMSL				= (bGPSHDT?oProp.get("GPS Altitude"):oProp.get("Altitude"));
						if (szAltMSL != null && szAltMSL.Length > 0)
						{
							szAltMSL				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Altitude", szAltMSL);
							addColumn(aHeaderList, aDataHash, "Altitude", szAltMSL);
						}

						//	AltElps
						string szAltElps			= (bGPSHDT?oProp.get("GPS Elps Altitude"):oProp.get("Elps Altitude"));
						if (szAltElps != null && szAltElps.Length > 0)
						{
							szAltElps				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elps Altitude", szAltElps);
							addColumn(aHeaderList, aDataHash, "Elps Altitude", szAltElps);
						}

						//	Elev
						string szAltElev			= (bGPSHDT?oProp.get("GPS Elevation"):oProp.get("Elevation"));
						if (szAltElev != null && szAltElev.Length > 0)
						{
							szAltElev				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elevation", szAltElev);
							addColumn(aHeaderList, aDataHash, "Elevation", szAltElev);
						}

						// A null list, as in header-only mode, means only headers are collected.
						if (aaParameterData != null)
							aaParameterData.Add(aDataHash);
					}
					//	else - line or poly
					else
					{
						// The whole-feature row is added only for non-CSV output. CSV gets vertex
						// rows alone, while shapefile and the other outputs get both.
						if ((oData.isLine() && bLines) || (oData.isPoly() && bPoly))
						{
							if (!bCSV && null != aaParameterData)
								aaParameterData.Add(aDataHash);
						}

						//	feature row
						ListHash<string> oScorecard		= aDataHash;

						//	separate points -- GeoPoint data.
						List<GeoPointEx> oPoints		= oData.m_aGeoList[0];

						//	cnt
						int nGeoCnt						= oPoints.Count;
						// The closing vertex is dropped except in a plain CSV line or polygon
						// pass. For a polygon stored with 5 points, this gives 4 rows in a
						// shapefile or pedigree pass and 5 rows in the CSV polygon pass.
						if (oData.isPoly())
						{
							if (!bCSV || (bCSV && bPedigree))
								--nGeoCnt;	//	poly is a closed loop/ignore last point
						}

						for (int l = 0; l < nGeoCnt; l++)
						{
							// Each row is appended before it is filled, which works because the
							// list holds a reference to the same row.
							aDataHash						= new ListHash<string>();
							if (aaParameterData != null)
								aaParameterData.Add(aDataHash);

							GeoPointEx oGeoPoint			= oPoints[l];

							// CSV vertex rows copy every feature column. The Code column is
							// replaced by the vertex's own Code when its pedigree properties
							// contain one.
							if (bCSV)
							{
								for (int m = 0; m < oScorecard.size(); m++)
								{
									if (oScorecard.getKey(m).Equals("Code"))
									{
										string szCode			= oScorecard.get(m);
										if (oGeoPoint is GeoPointPedigree)
										{
											GeoPointPedigree oPedPoint			= (GeoPointPedigree)oGeoPoint;
											if (oPedPoint.m_oProperties != null  &&  oPedPoint.m_oProperties.containsKey("Code"))
											{
												int nIndex						= oPedPoint.m_oProperties.indexOf("Code");
												if (nIndex >= 0 && nIndex < oPedPoint.m_oProperties.size())
													szCode						= oPedPoint.m_oProperties.get(nIndex);
											}
										}
										addHeader(aHeaderList,		oScorecard.getKey(m), bCSV);
										addColumn(aHeaderList, aDataHash, oScorecard.getKey(m), szCode);
									}
									else
									{
										addHeader(aHeaderList,		oScorecard.getKey(m), bCSV);
										addColumn(aHeaderList, aDataHash, oScorecard.getKey(m), oScorecard.get(m));
									}
								}
								// A pedigree row gets the next global OBJECTID and the feature ID
								// with a zero-based vertex suffix, for example "t.7_0", "t.7_1". A
								// plain line or polygon row gets a 1-based POINTID instead: 1, 2,
								// 3.
								if (bPedigree)
								{
									nVertice++;
									addColumn(aHeaderList, aDataHash, "OBJECTID",		nVertice.ToString());
									addColumn(aHeaderList, aDataHash, "Place Mark ID",	oScorecard.get("Place Mark ID") + "_" + l.ToString());
								}
								else
								{
									addColumn(aHeaderList, aDataHash, "POINTID",		(l + 1).ToString());
								}
							}
							else
							{
								//  title & type for kml & excel
								addColumn(aHeaderList, aDataHash, "Place Mark ID",		oScorecard.get("Place Mark ID") + "_" + l.ToString());
								addColumn(aHeaderList, aDataHash, "Title",				oScorecard.get("Title"));
								addColumn(aHeaderList, aDataHash, "Type",				oScorecard.get("Type"));
							}

							// GPS EPSG is read from the feature row, so it applies only if it
							// became a column of that row.
							string szGpsEpsg			= oScorecard.get("GPS EPSG");
							bool bGPSHDT				= (szGpsEpsg != null && (szGpsEpsg.Length > 0) && (bCSV || bShape));
							if (bGPSHDT)
							{
								//	GPS
								addColumn(aHeaderList, aDataHash, "Latitude",		oScorecard.get("GPS Latitude"));
								addColumn(aHeaderList, aDataHash, "Longitude",		oScorecard.get("GPS Longitude"));
							}
							else
							{
								addColumn(aHeaderList, aDataHash, "Latitude",		oGeoPoint.getLat().ToString());
								addColumn(aHeaderList, aDataHash, "Longitude",		oGeoPoint.getLon().ToString());
							}

							//	aAlt
							string szAltMSL				= oScorecard.get((bGPSHDT?"GPS Altitude":"Altitude"));
							if (szAltMSL != null && szAltMSL.Length > 0)
							{
								szAltMSL				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Altitude", szAltMSL);
								addColumn(aHeaderList, aDataHash, "Altitude", szAltMSL);
							}

							//	aAltElps
							string szAltElps			= oScorecard.get((bGPSHDT?"GPS Elps Altitude":"Elps Altitude"));
							if (szAltElps != null && szAltElps.Length > 0)
							{
								szAltElps				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elps Altitude", szAltElps);
								addColumn(aHeaderList, aDataHash, "Elps Altitude", szAltElps);
							}

							//	elev
							string szAltElev			= oScorecard.get((bGPSHDT?"GPS Elevation":"Elevation"));
							if (szAltElev != null && szAltElev.Length > 0)
							{
								szAltElev				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elevation", szAltElev);
								addColumn(aHeaderList, aDataHash, "Elevation", szAltElev);
							}

							//	pedigree
							if (oGeoPoint is GeoPointPedigree)
							{
								if ( ((oData.isLine() && bPedigree) || (oData.isPoly() && bPedigree)) )
								{
									GeoPointPedigree oPedPoint = (GeoPointPedigree)oGeoPoint;
									if (oPedPoint.m_oProperties != null)
									{
										// EPSG is re-evaluated per vertex, so one vertex can use
										// GPS altitudes while another does not.
										szGpsEpsg			= oPedPoint.m_oProperties.get(PlaceMarkData.ToFieldName("GPS EPSG"));
										bGPSHDT				= (szGpsEpsg != null && (szGpsEpsg.Length > 0) && (bCSV || bShape));

										//	aAlt
										szAltMSL				= oPedPoint.m_oProperties.get(PlaceMarkData.ToFieldName((bGPSHDT?"GPS Altitude":"Altitude")));
										if (szAltMSL != null && szAltMSL.Length > 0)
										{
											szAltMSL				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Altitude", szAltMSL);
											addColumn(aHeaderList, aDataHash, "Altitude", szAltMSL);
										}

										//	aAltElps
										szAltElps				= oPedPoint.m_oProperties.get(PlaceMarkData.ToFieldName((bGPSHDT?"GPS Elps Altitude":"Elps Altitude")));
										if (szAltElps != null && szAltElps.Length > 0)
										{
											szAltElps				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elps Altitude", szAltElps);
											addColumn(aHeaderList, aDataHash, "Elps Altitude", szAltElps);
										}

										//	elev
										szAltElev				= oPedPoint.m_oProperties.get(PlaceMarkData.ToFieldName((bGPSHDT?"GPS Elevation":"Elevation")));
										if (szAltElev != null && szAltElev.Length > 0)
										{
											szAltElev				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elevation", szAltElev);
											addColumn(aHeaderList, aDataHash, "Elevation", szAltElev);
										}

										//
										for (int m = 0; m < oPedPoint.m_oProperties.size(); m++)
										{
											string szPropKey		= oPedPoint.m_oProperties.getKey(m);
											string szName			= PlaceMarkData.ToPropName(szPropKey);
											string szPropVal		= oPedPoint.m_oProperties.get(szPropKey);
											szPropVal				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szName, szPropVal);

											if (oShowProps.containsKey(szName) || oHideProps.containsKey(szName) || oHidePedProp.containsKey(szName))
												continue;

											// Code is allowed even when it is not a pedigree key;
											// every other key must be one.
											if (!oPedProp.containsKey(szName)  &&  !szName.Equals("Code"))
												continue;

											if (szPropVal.Length == 0 && !oDefaults.containsKey(szName))
												continue;

											// The header is added here whatever the pass, but the
											// CSV ignore list still applies through addHeader.
											addHeader(aHeaderList, szName, bCSV);
											addColumn(aHeaderList, aDataHash, szName, szPropVal);
										}
									}
								}
							} //	pedigree
						} //	vertices
					} // point, line, poly
				}
			}
			catch (Exception oEx)
			{
				App.e("SendAsync.buildHeaders", oEx);
			}
		}

		//////////////////////////////////////////////////////////////////
		//
		//////////////////////////////////////////////////////////////////
		protected bool GetProjectOverlays()
		{
			// Reads all features of project sources 1 to 3, page by page, into m_aSendOverlays,
			// skipping any source that is null. Paging stops when Parse returns false or a page
			// adds fewer than 50 features; for example 120 features arrive as 50, 50 and 20, then
			// paging stops. Any exception returns false, and features already appended stay in the
			// list.
			try
			{
				AppDataReader oDataReader				= AppData.get().getAppDataReader();
				// One timestamp is shared by every Parse call of this read.
				long lMillis							= StrUtils.getTimeMillis();

				GeoSource oSrc1							= m_oProject.getSource(1);
				GeoSource oSrc2							= m_oProject.getSource(2);
				GeoSource oSrc3							= m_oProject.getSource(3);
				GeoSource[] aSrcList					= { oSrc1, oSrc2, oSrc3 };

				foreach (GeoSource oSrc in aSrcList)
				{
					if (oSrc != null)
					{
						// The same tile (0, 0, 0) is passed for every source and page.
						LayerMapTile oTile				= LayerMapTile.getTile(0, 0, 0);
						int nPage						= 0;
						bool bContinue					= true;
						while (bContinue)
						{
							int nCntA					= m_aSendOverlays.Count;
							UpdateProg("Read Features ("+nCntA+")");
							if (!oDataReader.Parse(oSrc, this.m_oProject, oTile, m_aSendOverlays, nPage++, null, null, true, lMillis))
								bContinue				= false;
							else
							{
								// The number of features this page added, measured by the growth
								// of the shared list.
								int nCntB				= m_aSendOverlays.Count - nCntA;
								bContinue				= (nCntB >= 50);
							}
						}
					}
				}
				return true;
			}
			catch (OutOfMemoryException oOutEx)
			{
				App.e("SendAsync.GetProjectOverlays", oOutEx);
			}
			catch (Exception oEx)
			{
				App.e("SendAsync.GetProjectOverlays", oEx);
			}
			return false;
		}

		/// <summary>
		/// Background step. It prepares the folders, builds the HTML body per feature while filling
		/// the report caches and fetching files, then either returns headers only or writes the
		/// KML, KMZ, shapefile and CSV attachments into m_szSendDir. Any exception logs and returns
		/// false.
		/// </summary>
		protected override bool RunInBackground()
		{
			try
			{
				// The recursive delete removes everything from an earlier run before new files are
				// written.
				if (Directory.Exists(this.m_szSendDir))
					Directory.Delete(m_szSendDir, true);
				Directory.CreateDirectory(this.m_szSendDir);

				if (m_bSendProject)
				{
					if (!GetProjectOverlays())
						return false;
					// A project with no features counts as a failed send.
					if (m_aSendOverlays.Count == 0)
					{
						App.e("SendAsync.doInBackground", "no features to send");
						return false;
					}
				}
				AppData oDB																= AppData.get();
				AppDataReader oDataReader												= oDB.getAppDataReader();
				bool bPointMass 														= App.get().isPointManFree();
				BurnImage oImgBurner													= BurnImage.get();
				PlaceMarkData oData;

				//	files packed into the kmz
				List<string> aZip						= new List<string>();

				// Final attachment paths. aImgFile gets the converted files that OnNextFile
				// produced.
				List<string> aAttachmentList			= new List<string>();
				List<string> aImgFile					= new List<string>();

				string szMsgTitle						= "";
				StringBuilder oHtmlBuf					= new StringBuilder();

				oHtmlBuf.Append("<html><body><p> </p>\n<p> </p>\n");

				GeoSource oFormDataSource				= m_oProject.getFormDataSource();

				//
				string szFileDir						= Path.Combine(this.m_szSendDir, UidUtils.localUid());
				Directory.CreateDirectory(szFileDir);
				string szFilesDir						= Path.Combine(szFileDir, "files");
				Directory.CreateDirectory(szFilesDir);
				// Maps a placemark ID to the PNG names of its rendered files; KmlWriter reads it.
				ListHash<List<string>> aFileHash		= new ListHash<List<string>>();

				//
				for (int n = 0; n < m_aSendOverlays.Count; n++)
				{
					oData								= m_aSendOverlays[n];
					GeoSource oSource					= m_oProject.getSource(oData.m_szTableID);
					UpdateProg("Building Attachments");

					//
					string szPlaceMarkID				= oData.m_szPlaceMarkID;

					ListHash<string> oShowProps			= oSource.m_oHiddenProps;
					ListHash<string> oHideProps			= m_oProject.getHiddenPropHash(oData);
					ListHash<string> oDefaults			= m_oProject.getDefaultPropHash(oData);
					ListHash<string> oProp				= oData.m_oProp;
					ListHash<string> oPedProp			= oData.getPedigreeHash();
					ListHash<string> oHidePedProp		= oData.getPedigreeHiddenHash();

					// These keys are added to the hash returned for this feature so the Properties
					// section skips them. Point altitudes are printed in the geo section instead,
					// and the report ID is used only for lookup.
					oHideProps.put("Altitude",				"");
					oHideProps.put("Elps Altitude",			"");
					oHideProps.put("Elevation",				"");
					oHideProps.put("SearchReportID",		"");

					JSONArray oAwsRowDD						= null;
					SearchReport oReport					= null;

					//
					string szPlaceMarkType					= oData.m_szName;
					if (szPlaceMarkType == null || szPlaceMarkType.Length == 0)
						szPlaceMarkType						= oData.m_oProp.get("Type");
					if (szPlaceMarkType == null || szPlaceMarkType.Length == 0)
					{
						if (oData.isPoint())
							szPlaceMarkType					= "Placemark Point";
						else if (oData.isLine())
							szPlaceMarkType					= "Placemark Line";
						else
							szPlaceMarkType					= "Placemark Area";
					}

					//
					if (n > 0 && m_bAttachVerboseEmailText)
					{
						oHtmlBuf.Append("<p> </p>\n<p> </p>\n");
						oHtmlBuf.Append("----------------------------------------");
						oHtmlBuf.Append("<p> </p>\n<p> </p>\n<p> </p>\n");
					}

					// The subject comes from the first feature; project sends replace it later.
					if (n == 0)
					{
						szMsgTitle							= szPlaceMarkType;
					}

					//
					if (m_bAttachVerboseEmailText)
						oHtmlBuf.Append("<b>" + szPlaceMarkType + "</b><br/>\n");

					//	load search report -- grid
					if (oData.m_oAwsAttr != null  &&  oData.m_oAwsAttr.size() > 0  &&  oData.m_oAwsProp != null  &&  m_oProject.m_oAwsReportDD != null)
					{
						string szReportID			= oData.m_oAwsProp.get("component id");
						oReport						= m_oProject.m_oAwsReportDD.get(szReportID);
						if (oReport != null)
						{
							// cache
							if (!m_oReportCache.containsKey(oReport.m_szSearchReportID))
								m_oReportCache.put(oReport.m_szSearchReportID, oReport);
							// get grid prop
							oAwsRowDD						= oDataReader.GetSearchReportResultDD(m_oProject, oData);
							// cache
							if (oAwsRowDD != null)
								m_oPropCache.put(szPlaceMarkID, oAwsRowDD);
						}
					
					}

					//	load search report -- detail
					string szSRID						= oProp.get("SearchReportID");
					if (szSRID != null && szSRID.Length > 0)
					{
						oReport							= m_oReportCache.get(szSRID);
						if (oReport == null)
						{
							oReport						= oDataReader.ParseSearchReport(oFormDataSource, szSRID);
							if (oReport != null)
								m_oReportCache.put(szSRID, oReport);
							else
								App.e("SendAsync.doInBackground", "Send: Search Report Missing: "+szSRID+"  FID: "+szPlaceMarkID);
						}

						if (oReport != null)
						{
							//
							JSONObject oReq				= new JSONObject();
							JSONArray aTerm				= new JSONArray();
							oReq.Put("sort",			oReport.m_szDefaultSort);
							oReq.Put("sort_dir",		"asc");
							oReq.Put("terms",			aTerm);
							// The search term is the second '.'-separated part of the placemark
							// ID, for example "42" from "tbl.42". An ID without a '.' has no
							// second part, and the resulting exception fails the whole run.
							string[] toks				= StrUtils.split(szPlaceMarkID, '.');
							string szProp				= toks[1];

							JSONObject oTermKey			= new JSONObject();
							oTermKey.Put("column",		oSource.m_szSearchReportKey);
							oTermKey.Put("term",		szProp);
							oTermKey.Put("op",			"eq");
							aTerm.Put(oTermKey);

							// Asks for one record at offset 0, and the first element of "rows" is
							// cached as this feature's row.
							int nLimitOffset			= 0;
							int nLimitRecords			= 1;
							string szSearchReq			= oReq.ToString();
							JSONObject oRes				= oDB.GetSearch(oReport.m_szSearchReportID, oFormDataSource.m_szMapID, szSearchReq, null, null, nLimitOffset, nLimitRecords, null);
							if (oRes != null)
							{
								oAwsRowDD					= JsonUtils.getArray(JsonUtils.getArray(oRes, "rows"), 0);
								if (oAwsRowDD != null)
									m_oPropCache.put(szPlaceMarkID, oAwsRowDD);
								else
									App.e("SendAsync.doInBackground", "Send: GetSearch returned no rows: " + szSRID + "  FID: " + szPlaceMarkID);
							}
							else
							{
								App.e("SendAsync.doInBackground", "Send: GetSearch returned no rows: " + szSRID + "  FID: " + szPlaceMarkID);
							}
						}
					}

					//
					if(this.m_bAttachVerboseEmailText)
					{
						// props
						oHtmlBuf.Append("<b><i>Properties</i></b><br/>\n");
						// Uses the same filters as the first property loop of buildExportData, so
						// the body and the exports list the same ordinary properties.
						for (int m = 0; m < oProp.size(); m++)
						{
							string szPropKey						= oProp.getKey(m);
							string szPropValue						= oProp.get(szPropKey);

							if (oShowProps.containsKey(szPropKey) || oHideProps.containsKey(szPropKey) || oPedProp.containsKey(szPropKey))
								continue;
							if (szPropValue.Length == 0 && !oDefaults.containsKey(szPropKey))
								continue;

							szPropValue								= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szPropKey, szPropValue);
							oHtmlBuf.Append(szPropKey + ": " + szPropValue + "<br/>\n");
						}
						// file
						if (oData.m_oFileList != null  && oData.m_oFileList.size() > 0)
						{
							string szFilesKey						= "Files";
							string szFileValue						= "";
							for (int m = 0; m < oData.m_oFileList.size(); m++)
							{
								if (m > 0)
									szFileValue						+= "; ";
								szFileValue							+= oData.m_oFileList.get(m).m_szFileName;
							}
							oHtmlBuf.Append(szFilesKey + ": " + szFileValue + "<br/>\n");
						}
						// pedigree
						oHtmlBuf.Append("<b><i>Pedigree</i></b><br/>\n");
						// The pedigree section keeps only pedigree keys that are not hidden, and
						// applies the same seven-key limit when bPointMass is set.
						for (int m = 0; m < oProp.size(); m++)
						{
							string szPropKey						= oProp.getKey(m);
							string szPropValue						= oProp.get(szPropKey);

							if (oShowProps.containsKey(szPropKey) || oHideProps.containsKey(szPropKey) || !oPedProp.containsKey(szPropKey) || oHidePedProp.containsKey(szPropKey))
								continue;

							if (szPropValue.Length == 0 && !oDefaults.containsKey(szPropKey))
								continue;
							
							szPropValue								= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, szPropKey, szPropValue);
							if (bPointMass)
							{
								if (szPropKey.Equals("Version") || szPropKey.Equals("Created") || szPropKey.Equals("Device") || szPropKey.Equals("Rcvr Type") || szPropKey.Equals("User") || szPropKey.Equals("Latitude") || szPropKey.Equals("Longitude"))
									oHtmlBuf.Append(szPropKey + ": " + szPropValue + "<br/>\n");
							}
							else
								oHtmlBuf.Append(szPropKey + ": " + szPropValue + "<br/>\n");
						}
						// aws detail
						if (oAwsRowDD != null && oReport != null)
						{
							oHtmlBuf.Append("<b><i>Details</i></b><br/>\n");
							// The Details section shows only displayed columns, reading row values
							// by the column index.
							for (int m = 0; m < oReport.m_aUpdate.size(); m++)
							{
								SearchReportUpdateColumn oCol	= oReport.m_aUpdate.get(m);
								string szPropKey				= oCol.m_szName;
								string szPropValue				= JsonUtils.getString(oAwsRowDD, m);
								if (oCol.m_nDisplay == SearchReportColumnBase.DISPLAY_SHOW)
								{
									if (oCol.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST_SEARCH || oCol.m_nSubType == SearchReportColumnBase.SUBTYPE_PICKLIST)
									{
										int nCut = szPropValue.IndexOf('^');
										if (nCut > 0)
											szPropValue = szPropValue.Substring(nCut + 1);
									}
									oHtmlBuf.Append(szPropKey + ": " + szPropValue + "<br/>\n");
								}
							}
						}
						// geo
						GeoPointEx oGeoPoint			= null;
						if (oData.isPoint())
							oGeoPoint					= oData.m_aGeoList[0][0];
						else
							oGeoPoint					= GeoUtils.BoundingCenter(oData.m_aGeoList[0]);

						string szGpsEpsg				= oProp.get("GPS EPSG");
						// Unlike the exports, any non-empty GPS EPSG selects the GPS coordinates
						// here, with no dependence on output type.
						bool bGPSHDT					= szGpsEpsg != null && szGpsEpsg.Length > 0;
						if (bGPSHDT)
						{
							oHtmlBuf.Append("Latitude:  " + oProp.get("GPS Latitude") + "<br/>\n");
							oHtmlBuf.Append("Longitude: " + oProp.get("GPS Longitude") + "<br/>\n");
						}
						else
						{
							oHtmlBuf.Append("Latitude:  " + oGeoPoint.getLat().ToString() + "<br/>\n");
							oHtmlBuf.Append("Longitude: " + oGeoPoint.getLon().ToString() + "<br/>\n");
						}

						//	aAlt
						if (oData.isPoint())
						{
							string szAltMSL				= (bGPSHDT?oProp.get("GPS Altitude"):oProp.get("Altitude"));
							if (szAltMSL != null && szAltMSL.Length > 0)
							{
								szAltMSL					= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Altitude", szAltMSL);
								oHtmlBuf.Append("Altitude: " + (szAltMSL) + "<br/>\n");
							}

							//	aAltElps
							string szAltElps				= (bGPSHDT?oProp.get("GPS Elps Altitude"):oProp.get("Elps Altitude"));
							if (szAltElps != null && szAltElps.Length > 0)
							{
								szAltElps				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elps Altitude", szAltElps);
								oHtmlBuf.Append("Elps Altitude: " + (szAltElps) + "<br/>\n");
							}

							//	elev
							string szAltElev				= (bGPSHDT?oProp.get("GPS Elevation"):oProp.get("Elevation"));
							if (szAltElev != null && szAltElev.Length > 0)
							{
								szAltElev				= PlaceMarkData.getDisplayUoMTxt(m_nUnitOfMeasure, "Elevation", szAltElev);
								oHtmlBuf.Append("Elevation: " + (szAltElev) + "<br/>\n");
							}

						}
						// The map link always uses the geometry coordinates, even when GPS
						// coordinates were printed above.
						string szCenterLocation			= "http://maps.google.com/maps?output=classic&z=15&t=h&q=" + oGeoPoint.getLat().ToString() + "," + oGeoPoint.getLon().ToString();
						oHtmlBuf.Append("<p> </p>\n");
						oHtmlBuf.Append("Map:<br/>\n");
						oHtmlBuf.Append("<a href=\"" + szCenterLocation + "\">" + szCenterLocation + "</a><br/>\n");
					}

					//
					string szFileID						= oProp.get("File ID");
					string szFileName					= oData.getProperty("File");
					string szMfid						= oData.getProperty("MasterFormID");
					OnNextFile(-1, szPlaceMarkID, szFileID, szFileName, szMfid, oData, oDB, oImgBurner, aFileHash, szFilesDir, aZip, aImgFile);

					if (oData.m_oFileList != null)
					{
						for (int m = 0; m < oData.m_oFileList.size(); m++)
						{
							PlaceMarkFile oFile		= oData.m_oFileList.get(m);
							OnNextFile(m, szPlaceMarkID, oFile.m_szFileID, oFile.m_szFileName, oFile.m_szMasterFormID, oData, oDB, oImgBurner, aFileHash, szFilesDir, aZip, aImgFile);
						}
					}
				}

				oHtmlBuf.Append("</body></html>\n");

				// Header-only mode runs buildExportData with every geometry flag in CSV mode and a
				// null row list. It returns after the feature loop, so files were already fetched
				// but no attachments are written.
				if (this.m_bBuildHeadersOnly)
				{
					m_aCsvHeaderList					= new List<string>();
					buildExportData(m_aCsvHeaderList, null, true, true, true, true, true, false);
					
					m_oSendData = new SendAsyncData();
					m_oSendData.m_aCsvHeaderList = m_aCsvHeaderList;

					return true;
				}

				if (m_bSendProject)
					szMsgTitle							= m_oProject.m_szName + " Project";

				//	kml/xml
				string szKmlFile						= Path.Combine(szFileDir, "doc.kml");
				//	kml attachment
				string szKmzTitle						= Path.Combine(szFileDir, m_szBaseFileName + ".kml");

				//
				if (m_bAttachPDFandImages)
				{
					foreach (string szFile in aImgFile)
					{
						aAttachmentList.Add(szFile);
					}
				}

				//	kmz media files -- name and base64 data
				ListHash<string[]> m_aFileList			= new ListHash<string[]>();

				//	kml itself
				if (this.m_bAttachKML  ||  this.m_bAttachKMZ)
				{
					UpdateProg(Path.GetFileName(szKmzTitle) + " write kml");
					KmlWriter oKmlWriter = new KmlWriter();
					oKmlWriter.Save(szKmlFile, m_nUnitOfMeasure, m_oProject, m_aSendOverlays, aFileHash, m_oReportCache, m_oPropCache, bPointMass, m_aFileList);

					if (this.m_bAttachKML)
					{
						FileUtils.CopyFile(szKmlFile, szKmzTitle);
						aAttachmentList.Add(szKmzTitle);
					}
				}

				//	write kmz
				if (this.m_bAttachKMZ)
				{
					string szKmzPointFile				= Path.Combine(szFileDir, "placemark.png");
					string szKmzFile					= Path.Combine(this.m_szSendDir, m_szBaseFileName + ".kmz");

					UpdateProg(Path.GetFileName(szKmzFile) + " write kmz");
					FileUtils.CopyResourceFile("placemark_pad.png", szKmzPointFile);
					aZip.Add(szKmlFile);
					aZip.Add(szKmzPointFile);
					for (int n = 0; n < m_aFileList.size(); n++)
					{
						string[] aData						= m_aFileList.get(n);
						string szKmzMediaFile				= Path.Combine(szFileDir, aData[0]);

						// Each media entry is decoded into the run folder under its given name
						// before it is zipped.
						byte[] baSrcData = Convert.FromBase64String(aData[1]);
						using (FileStream ous = new FileStream(szKmzMediaFile, FileMode.Create, FileAccess.Write))
						{
							ous.Write(baSrcData, 0, baSrcData.Length);
						}

						aZip.Add(szKmzMediaFile);
					}
					FileUtils.CreateZipFile(szKmzFile, szFileDir, aZip);
					aAttachmentList.Add(szKmzFile);
				}

				//	write shp
				if (m_bAttachShapefile)
				{
					UpdateProg(m_szBaseFileName + " write shp");
					ShpWriter oShpWriter						= ShpWriter.get();
					List<string> aHeaderList					= new List<string>();
					List<ListHash<string>> aShpParameterData	= new List<ListHash<string>>();
					//
					string[] aTypeList							= { "point", "line", "polygon", "point" };	//	pedigree vs points
					string[] aNameList							= { "Point", "Line", "Polygon", "Pedigree" };
					for (int n = 0; n < aTypeList.Length; n++)
					{
						buildExportData(aHeaderList, aShpParameterData, n == 0, n == 1, n == 2, n == 3, false, true);
						if (aShpParameterData.Count > 0)
						{
							string szPath					= Path.Combine(m_szSendDir, m_szBaseFileName + " " + aNameList[n]);
							oShpWriter.Create(aTypeList[n], szPath, aHeaderList, aShpParameterData);
							//
							if (File.Exists(szPath + ".shp"))
								aAttachmentList.Add(szPath + ".shp");
							if (File.Exists(szPath + ".shx"))
								aAttachmentList.Add(szPath + ".shx");
							if (File.Exists(szPath + ".dbf"))
								aAttachmentList.Add(szPath + ".dbf");
							//
							if (m_bShpIncludePrj)
							{
								string szPrjPath			= szPath + ".prj";
								using (StreamWriter ous = new StreamWriter(szPrjPath, false))
								{
									ous.Write(m_szEpsgWKT);
								}
								aAttachmentList.Add(szPrjPath);
							}
						}
						// Clearing both lists lets each pass start with its own headers and rows.
						aHeaderList.Clear();
						aShpParameterData.Clear();

					}
				}

				//	write csv
				if (m_bAttachCsv)
				{
					UpdateProg(m_szBaseFileName + " write csv");
					List<string> aCsvHeaderList				= new List<string>();
					List<ListHash<string>> aCsvParameterData	= new List<ListHash<string>>();
					//
					string[] aTypeList							= { "point", "line", "polygon", "point" };
					string[] aNameList							= { "Point", "Line", "Polygon", "Pedigree"};
					for (int n = 0; n < aTypeList.Length; n++)
					{
						//
						buildExportData(aCsvHeaderList, aCsvParameterData, n == 0, n == 1, n == 2, n == 3, true, false);
						if (aCsvParameterData.Count > 0)
						{
							string szPath					= Path.Combine(m_szSendDir, m_szBaseFileName + " " + aNameList[n] + ".csv");
							CsvWriter oCsvWriter			= new CsvWriter();
							if (oCsvWriter.Save(szPath, aCsvHeaderList, aCsvParameterData))
								aAttachmentList.Add(szPath);
							else
								App.e("SendAsync", "CSV file export failed.");
						}
						//
						aCsvHeaderList.Clear();
						aCsvParameterData.Clear();
					}
				}

				m_oSendData										= new SendAsyncData();
				m_oSendData.m_szSubject							= "PointMan " + szMsgTitle;
				m_oSendData.m_szBody							= oHtmlBuf.ToString();
				m_oSendData.m_aFiles							= aAttachmentList;
				// Null on a normal send, since only header-only mode sets the list.
				m_oSendData.m_aCsvHeaderList					= m_aCsvHeaderList;

				return true;
			}
			catch (Exception oEx)
			{
				App.e("SendAsync.doInBackground", oEx);
			}
			return false;
		}

		//////////////////////////////////////////////////////////////////
		//
		//////////////////////////////////////////////////////////////////
		private void OnNextFile(int nFileIndex, string szPlaceMarkID, string szFileID, string szFileName, string szMasterFormID, PlaceMarkData oData, AppData oDB, BurnImage oImgBurner, ListHash<List<string>> aFileHash, string oFilesDir, List<string> aZip, List<string> aImgFiles)
		{
			// Runs only for a file ID that resolves to a URL, and only when "files" was requested.
			// A .jdf is rendered to PDF using the master form HTML, a PDF is downloaded, and any
			// other file is downloaded as "X_" and burned into an "E_" image. Successful outputs
			// go to aImgFiles. PDFs are rendered to 600-size PNG pages for the KMZ, while images
			// are always resized to a PNG.
			try
			{
				if (szFileID != null && szFileID.Length > 0)
				{
					GeoSource oSource						= m_oProject.getSource(oData.m_szTableID);
					string szUrl							= AppDataLogin.GetMapFileUrlFromID(szFileID, oSource.m_szMapID);
					if (szUrl != null && szUrl.Length > 0)
					{
						string szOutFile					= Path.Combine(m_szSendDir, "E_" + szFileName);
						// Shared progress label, used as the prefix for all progress messages
						// about this file.
						m_szProgFileName					= szFileName;
						if (m_bAttachPDFandImages)
						{
							bool bPdf						= JdfForm.IsPdf(szFileName);
							bool bJdf						= JdfForm.IsJdf(szFileName);
							bool bOK						= true;
							if (bJdf)
							{
								// Strips the last four characters, taking the extension as a dot
								// plus three letters. For example "form.jdf" gives "form".
								string szBase				= szFileName.Substring(0, szFileName.Length - 4);
								szOutFile					= Path.Combine(m_szSendDir, "E_" + szBase + ".pdf");
								string szJdfFile			= Path.Combine(m_szSendDir, "E_" + szBase + ".jdf");
								string szHtmlFile			= Path.Combine(m_szSendDir, "E_" + szBase + ".html");
								UpdateProg(m_szProgFileName + " read");
								string szUid				= UidUtils.globalUid();
								GeoSource oFormSource		= m_oProject.getFormDataSource();
								// Both downloads are attempted even if the first fails; either
								// failure stops the PDF rendering.
								if (oDB.ReadMasterFormHtmlFile(oFormSource, szMasterFormID, szUid, szHtmlFile, false) == null)
								{
									bOK						= false;
									App.e("SendAsync.RunInBackground", "Failed to load file " + szOutFile);
								}
								if (oDB.ReadMapFile(oSource, szUrl, null, szJdfFile, false) == null)
								{
									bOK						= false;
									App.e("SendAsync.RunInBackground", "Failed to load file " + szOutFile);
								}
								if (bOK)
								{
									oImgBurner.BurnJdf2Pdf(m_szProgFileName + " write pdf ", m_szSendDir, szOutFile, szJdfFile, szHtmlFile, new BurnImage.BurnImage_OnProgress((szMsg) => { UpdateProg(szMsg); }));
									if (m_bAttachKMZ)
									{
										List<string> aPageFiles		= new List<string>();
										List<string> aKmzFiles		= new List<string>();
										aFileHash.put(szPlaceMarkID, aKmzFiles);
										string szPngFile			= Path.Combine(oFilesDir, UidUtils.localUid() + ".png");
										UpdateProg(m_szProgFileName + " burn kmz read");
										oImgBurner.BurnPdf(m_szProgFileName + " burn kmz", szOutFile, szPngFile, 600, aPageFiles, new BurnImage.BurnImage_OnProgress((szMsg) => { UpdateProg(szMsg); }));
										for (int n = 0; n < aPageFiles.Count; n++)
										{
											string szPageFile		= aPageFiles[n];
											aZip.Add(szPageFile);
											aKmzFiles.Add(Path.GetFileName(szPageFile));
										}
									}
								}
							}
							else if (bPdf)
							{
								// The last four characters are replaced with ".pdf", so the output
								// always has a lower-case extension.
								string szPdfName			= szFileName.Substring(0, szFileName.Length - 4) + ".pdf";
								szOutFile					= Path.Combine(m_szSendDir, "E_" + szPdfName);
								UpdateProg(m_szProgFileName + " read");
								if (oDB.ReadMapFile(oSource, szUrl, null, szOutFile, false) == null)
								{
									bOK						= false;
									App.e("SendAsync.RunInBackground", "Failed to load file " + szOutFile);
								}
								if (bOK && m_bAttachKMZ)
								{
									List<string> aPageFiles			= new List<string>();
									List<string> aKmzFiles			= new List<string>();
									aFileHash.put(szPlaceMarkID, aKmzFiles);
									string szPngFile				= Path.Combine(oFilesDir, UidUtils.localUid() + ".png");
									UpdateProg(m_szProgFileName + " burn kmz read");
									oImgBurner.BurnPdf(m_szProgFileName + " burn kmz", szOutFile, szPngFile, 600, aPageFiles, new BurnImage.BurnImage_OnProgress((szMsg) => { UpdateProg(szMsg); }));
									for (int n = 0; n < aPageFiles.Count; n++)
									{
										string szPageFile			= aPageFiles[n];
										aZip.Add(szPageFile);
										aKmzFiles.Add(Path.GetFileName(szPageFile));
									}
								}
							}
							else
							{
								szOutFile					= Path.Combine(m_szSendDir, "E_" + szFileName);
								string szSrcFile			= Path.Combine(m_szSendDir, "X_" + szFileName);
								if (oDB.ReadMapFile(oSource, szUrl, null, szSrcFile, false) == null)
								{
									bOK						= false;
									App.e("SendAsync.RunInBackground", "Failed to load file " + szOutFile);
								}
								if (bOK)
								{
									UpdateProg(m_szProgFileName + " burn image");
									// nFileIndex is -1 for the primary file and the list position
									// for the others.
									oImgBurner.Burn(nFileIndex, oData, szSrcFile, szOutFile, -1);
									List<string> aKmzFiles			= new List<string>();
									aFileHash.put(szPlaceMarkID, aKmzFiles);
									string szPngFile				= Path.Combine(oFilesDir, UidUtils.localUid() + ".png");
									// The resized PNG is produced even without a KMZ request, and
									// is added to the KMZ content list.
									oImgBurner.SizeBurn(szOutFile, szPngFile, 600);
									aKmzFiles.Add(Path.GetFileName(szPngFile));
									aZip.Add(szPngFile);
								}
							}
							if (bOK)
								aImgFiles.Add(szOutFile);
						}
					}
				}
			}
			catch (Exception oEx)
			{
				App.e("SendAsync.OnNextFile", oEx);
			}
		}

		/// <summary>
		/// Runs after the background step. It hides the dialog, then either passes the built data
		/// to the callback, or plays a sound, shows a "Send Failed" toast and reports failure to
		/// it.
		/// </summary>
		protected override void OnPostExecute(bool bResult)
		{
			try
			{
				m_oProgDlg.Hide();
				if (bResult)
				{
					m_oCallback?.Invoke(true, m_oSendData);
				}
				else
				{
					App.PlaySound(1);
					Toast.Show("Send Failed");
					m_oCallback?.Invoke(false, m_oSendData);
				}
			}
			catch (Exception oEx)
			{
				App.e("SendAsync.onPostExecute", oEx);
			}
		}
	}
}
