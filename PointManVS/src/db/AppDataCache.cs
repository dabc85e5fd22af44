/*
 * Stores the app's data responses as files and small databases in a per-user folder tree on
 * external storage, then answers later requests from that tree. Record either runs RecordEx at
 * once or queues it on a worker pool, and start must have created that pool first. ReadFromCache
 * works out the same path for each object type and action, and asks CheckLocalCacheControl or
 * CheckLocalCacheControlAge whether the cached copy may be used. AddCacheControl reuses the
 * file-path logic to attach an If-Modified-Since time. The user ID chooses the folder, and the
 * session start time is the cut-off for deciding whether a cached copy is fresh.
 */
using System;
using System.Globalization;
using System.IO;
using PointManVS.json;
using PointManVS.model;
using PointManVS.utils;
using Java.Lang;
using Exception = System.Exception;
using File = System.IO.File;
using String = Java.Lang.String;

namespace PointManVS.db
{
	/// <summary>
	/// Subclasses provide the connectivity and local-mode answers through the three abstract
	/// methods. Everything else, including the folder layout and the decisions about when to use
	/// the cache, is fixed here. The path-building code in RecordEx, ReadFromCache and
	/// AddCacheControl must agree, or written data will never be found again.
	/// </summary>
	public abstract class AppDataCache
	{
		/// <summary>
		/// Holds one request and its response together, so that a single object can be handed to
		/// the worker pool and unpacked again by runRecord.
		/// </summary>
		public class AppDataCachePoolRecord
		{
			public AppDataRequest m_oDataRequest;

			public JSONObject m_oResponse;

			public AppDataCachePoolRecord(AppDataRequest oDataRequest, JSONObject oResponse)
			{
				m_oDataRequest = oDataRequest;
				m_oResponse = oResponse;
			}
		}

		/// <summary>
		/// Names the per-user folder under Cache. Until setUserID is given a name, it matches the
		/// folder that getSysCacheDir uses, so user data and shared system data end up in the same
		/// place.
		/// </summary>
		protected string m_szUserID = "u0";

		/// <summary>
		/// Freshness cut-off in the same units as StrUtils.getTimeMillis. Cached files and features
		/// dated before it are rejected when a request has m_nUseCache set to 1. It is reset by
		/// setUserID and restartSession.
		/// </summary>
		protected long m_nSessionStartTime = StrUtils.getTimeMillis();

		/// <summary>
		/// Worker pool for asynchronous writes. It is null until start runs and null again after
		/// stop, and Record depends on it being set.
		/// </summary>
		protected DedicatedThreadPool m_oPool;

		protected GeoReaderCache m_oCacheReader = new GeoReaderCache();

		protected GeoWriterCache m_oCacheWriter = new GeoWriterCache();

		/// <summary>
		/// Public and created lazily by getGeoCacheDB. Feature reads and writes go through that
		/// getter, so the same instance is shared by every caller.
		/// </summary>
		public GeoCacheDB m_oGeoCacheDB;

		/// <summary>
		/// When this returns true, CheckLocalCacheControl and CheckLocalCacheControlAge accept any
		/// existing cached copy, and feature list reads are served from the cache.
		/// </summary>
		public abstract bool isOffline();

		/// <summary>
		/// When this returns true for a request, the cache is treated as the source of that
		/// request's data, exactly as in the offline case.
		/// </summary>
		public abstract bool isAppLocalModeLocalRequest(AppDataRequest oDataRequest);

		/// <summary>
		/// Used only in the max_age freshness test for feature reads. In local mode, that test is
		/// skipped.
		/// </summary>
		public abstract bool isAppLocalMode();

		/// <summary>
		/// A null name is ignored, so the current user folder and session stay as they are.
		/// Otherwise the folder name becomes "u" followed by the hexadecimal hash code of the name
		/// wrapped as a Java string, and a new session begins, so nothing cached under an earlier
		/// session counts as fresh for m_nUseCache 1 requests.
		/// </summary>
		public void setUserID(string szUserName)
		{
			if (szUserName == null)
			{
				return;
			}
			m_szUserID = "u" + Integer.ToHexString(((object)new String(szUserName)).GetHashCode());
			m_nSessionStartTime = StrUtils.getTimeMillis();
		}

		/// <summary>
		/// Moves the freshness cut-off to now. From then on, requests with m_nUseCache 1 reject
		/// cached files and features written before this call, until they are written again.
		/// </summary>
		public void restartSession()
		{
			m_nSessionStartTime = StrUtils.getTimeMillis();
		}

		/// <summary>
		/// Returns the size of the map's folder as reported by FileUtils.DirSize. A null or empty
		/// ID, or any failure, returns 0. The sibling MapID.txt record sits outside the folder and
		/// is not counted.
		/// </summary>
		public long getCacheSize(string szMapID)
		{
			try
			{
				if (szMapID == null || szMapID.Length == 0)
				{
					return 0L;
				}
				return FileUtils.DirSize(CombineInDir(getMapDir(), szMapID));
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getCacheSize", ex);
			}
			return 0L;
		}

		/// <summary>
		/// Removes both parts of a map's cache: the MapID.txt record next to the folder, and the
		/// folder itself, recursively. A null or empty ID does nothing. The file is deleted first,
		/// so a missing folder, which makes Directory.Delete throw, still leaves the record file
		/// removed before the error is logged.
		/// </summary>
		public void deleteCache(string szMapID)
		{
			try
			{
				if (szMapID != null && szMapID.Length != 0)
				{
					string path = CombineInDir(getMapDir(), szMapID + ".txt");
					string path2 = CombineInDir(getMapDir(), szMapID);
					File.Delete(path);
					Directory.Delete(path2, true);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.deleteCache", ex);
			}
		}

		/// <summary>
		/// Deletes the whole base folder. That includes every user's cache, the shared u0 data and
		/// the top-level files such as update.apk. Later path getters recreate the folders as
		/// needed.
		/// </summary>
		public void deleteAllCache()
		{
			try
			{
				FileUtils.DeleteDir(getBaseCacheDir());
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.deleteAllCache", ex);
			}
		}

		/// <summary>
		/// Calling this again first shuts down the current pool through stop, so at most one pool
		/// is ever held. It must run before any asynchronous Record call.
		/// </summary>
		public void start()
		{
			try
			{
				if (m_oPool != null)
				{
					stop();
				}
				m_oPool = new DedicatedThreadPool(new DedicatedThreadPoolSettings(5));
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.start", ex);
			}
		}

		/// <summary>
		/// Waits for the pool's threads, disposes the pool and clears the field, so start can build
		/// a fresh pool and a second stop does nothing. Work still queued when the wait ends is not
		/// run here.
		/// </summary>
		public void stop()
		{
			try
			{
				if (m_oPool != null)
				{
					m_oPool.WaitForThreadsExit(new TimeSpan(2000L));
				}
				if (m_oPool != null)
				{
					m_oPool.Dispose();
				}
				m_oPool = null;
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.stop", ex);
			}
		}

		/// <summary>
		/// Requests marked for synchronous caching are written on the calling thread before this
		/// method returns. All other requests are queued and written later by runRecord. If start
		/// has not been called, the queueing throws, the error is logged, and the response is not
		/// cached.
		/// </summary>
		public void Record(AppDataRequest oDataRequest, JSONObject oResponse)
		{
			try
			{
				// Callers that read the file immediately afterwards need this branch, because the
				// queued path gives no guarantee that the write has finished.
				if (oDataRequest.m_bForceSynchronousCache)
				{
					RecordEx(oDataRequest, oResponse);
					return;
				}
				AppDataCachePoolRecord oRecord = new AppDataCachePoolRecord(oDataRequest, oResponse);
				m_oPool.QueueUserWorkItem(delegate
				{
					runRecord(oRecord);
				});
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.Record", ex);
			}
		}

		/// <summary>
		/// Entry point for a queued write. It unpacks the pool record and runs the same RecordEx
		/// used for synchronous writes. Any failure is logged and ends only this work item.
		/// </summary>
		public void runRecord(object o)
		{
			try
			{
				AppDataCachePoolRecord oRecord = o as AppDataCachePoolRecord;
				RecordEx(oRecord.m_oDataRequest, oRecord.m_oResponse);
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.runRecord", ex);
			}
		}

		/// <summary>
		/// Uses the layer ID as the table ID as well, so the features land in a folder of the form
		/// layer/L/table/L/feature. They are written as new features stamped with the given age.
		/// </summary>
		public void ImportFeatures(string szMapID, string szLayerID, JSONObject oResponse, long nAge)
		{
			try
			{
				string szFeatureDir = getFeatureDir(szMapID, szLayerID, szLayerID);
				m_oCacheWriter.WriteNewFeature(getGeoCacheDB(), szLayerID, szFeatureDir, oResponse, nAge);
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.ImportFeatures", ex);
			}
		}

		/// <summary>
		/// Writes one response, or the request's own data, into the cache location chosen by object
		/// type and action. Action numbers are compared directly; for example, map, dictionary and
		/// APK requests write a single record for action 2 and a list for action 3. Search,
		/// notification and form-status changes update databases or feature files instead of plain
		/// records. Errors are logged and not rethrown.
		/// </summary>
		public void RecordEx(AppDataRequest oDataRequest, JSONObject oResponse)
		{
			try
			{
				// Transaction requests, and requests with m_nSaveCache equal to 1, leave the cache
				// unchanged.
				if (oDataRequest.m_bTransaction || oDataRequest.m_nSaveCache == 1)
				{
					return;
				}
				string szFile = null;
				switch (oDataRequest.m_nObject)
				{
				case AppDataRequest.OBJECT_MAP:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction == 3)
						{
							// The map list lives directly in the user's map folder, next to the
							// per-map MapID.txt records written below.
							szFile = System.IO.Path.Combine(getMapDir(), "list.txt");
							m_oCacheWriter.WriteRecord(szFile, oResponse);
						}
						break;
					}
					// A MapID of m1 gives map/m1.txt, which sits beside the map/m1 folder that the
					// per-map getters create.
					szFile = CombineInDir(getMapDir(), oDataRequest.m_oArgs.get("MapID") + ".txt");
					m_oCacheWriter.WriteRecord(szFile, oResponse);
					break;
				}
				case AppDataRequest.OBJECT_DICTIONARY:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction == 3)
						{
							szFile = System.IO.Path.Combine(getCacheDir(), "dd_list.txt");
							m_oCacheWriter.WriteRecord(szFile, oResponse);
						}
						break;
					}
					szFile = CombineInDir(getCacheDir(), "dd_" + oDataRequest.m_oArgs.get("DictUUID") + ".txt");
					m_oCacheWriter.WriteRecord(szFile, oResponse);
					break;
				}
				// The server list is kept in the u0 system folder, so it does not depend on which
				// user ID is set.
				case AppDataRequest.OBJECT_SERVER:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						szFile = System.IO.Path.Combine(getSysMapDir(), "servers.txt");
						m_oCacheWriter.WriteRecord(szFile, oResponse);
					}
					break;
				// APK data is kept in the top Cache folder, outside any user folder.
				case AppDataRequest.OBJECT_APKUPDATE:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction == 3)
						{
							szFile = System.IO.Path.Combine(getTopCacheDir(), "apkupdate.txt");
							m_oCacheWriter.WriteRecord(szFile, oResponse);
						}
						break;
					}
					// For action 2, the request data is the path of a file already on disk, and it
					// is copied to update.apk instead of writing the JSON response.
					szFile = System.IO.Path.Combine(getTopCacheDir(), "update.apk");
					FileUtils.CopyFile((string)oDataRequest.m_oData, szFile);
					break;
				}
				case AppDataRequest.OBJECT_MAPCONFIG:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						// Map configuration is stored inside the map's own folder, unlike the
						// MapID.txt record, which sits beside it.
						szFile = System.IO.Path.Combine(getMapDir(oDataRequest.m_oArgs.get("MapID")), "config.txt");
						m_oCacheWriter.WriteRecord(szFile, oResponse);
					}
					break;
				case AppDataRequest.OBJECT_LAYER:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = CombineInDir(getLayerDir(szMapID), oDataRequest.m_oArgs.get("LayerID") + ".txt");
						m_oCacheWriter.WriteRecord(szFile, oResponse);
					}
					break;
				case AppDataRequest.OBJECT_TABLE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szLayerID = oDataRequest.m_oArgs.get("LayerID");
						szFile = CombineInDir(getTableDir(szMapID, szLayerID), oDataRequest.m_oArgs.get("TableID") + ".txt");
						m_oCacheWriter.WriteRecord(szFile, oResponse);
					}
					break;
				// The layer's tile list goes to list.txt in its tile folder. The tile images
				// themselves are only read in ReadFromCache, never written here.
				case AppDataRequest.OBJECT_LAYER_TILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szLayerID = oDataRequest.m_oArgs.get("LayerID");
						szFile = getTileListFile(szMapID, szLayerID);
						m_oCacheWriter.WriteRecord(szFile, oResponse);
					}
					break;
				// Action 3 stores the report list. Action 2 stores one report as ReportID.txt and
				// also registers every report it contains with a search report database.
				case AppDataRequest.OBJECT_SEARCHREPORT:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction == 3)
						{
							szFile = System.IO.Path.Combine(getSearchDir(oDataRequest.m_oArgs.get("MapID")), "search.txt");
							m_oCacheWriter.WriteRecord(szFile, oResponse);
						}
						break;
					}
					AppData appData = AppData.get();
					string szReportID = oDataRequest.m_oArgs.get("ReportID");
					szFile = CombineInDir(getSearchDir(oDataRequest.m_oArgs.get("MapID")), szReportID + ".txt");
					m_oCacheWriter.WriteRecord(szFile, oResponse);
					if (oResponse != null)
					{
						// Each child of the reports array is turned into a SearchReport by the
						// app's GeoReader. Children that fail to convert are skipped. Local-mode
						// server requests go to the local database, and all others go to the
						// regular one.
						JSONArray reports = JsonUtils.getArray(oResponse, "reports");
						if (reports != null)
						{
							for (int j = 0; j < reports.Length(); j++)
							{
								JSONObject child = JsonUtils.getChild(reports, j);
								if (child != null)
								{
									SearchReport searchReport = ((GeoReader)appData.getAppDataReader()).GetSearchReport(child, bBaseData: false);
									if (searchReport != null)
									{
										(oDataRequest.m_bLocalModeServerRequest ? appData.getLocalSearchReportDB() : appData.getSearchReportDB()).initSearchReport(searchReport);
									}
								}
							}
						}
					}
					break;
				}
				// Search results are not written as files. The response is passed to the search
				// report database, keyed by report and pick list.
				case AppDataRequest.OBJECT_SEARCH:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						string szReportID = oDataRequest.m_oArgs.get("ReportID");
						string szPickListID = oDataRequest.m_oArgs.get("PickListID");
						(oDataRequest.m_bLocalModeServerRequest ? AppData.get().getLocalSearchReportDB() : AppData.get().getSearchReportDB()).UpdateResult(szReportID, szPickListID, oResponse);
					}
					break;
				// Record changes come from the request's own data, not from the response. Actions
				// 1 and 4 update a result, action 7 updates a list result and action 6 deletes
				// one. Any other action changes nothing.
				case AppDataRequest.OBJECT_SEARCHREPORT_RECORD:
				{
					string reportID = oDataRequest.m_oArgs.get("ReportID");
					int nAction = oDataRequest.m_nAction;
					switch (nAction)
					{
					case 1:
						(oDataRequest.m_bLocalModeServerRequest ? AppData.get().getLocalSearchReportDB() : AppData.get().getSearchReportDB()).UpdateResult(reportID, null, (JSONObject)oDataRequest.m_oData);
						break;
					case 4:
						(oDataRequest.m_bLocalModeServerRequest ? AppData.get().getLocalSearchReportDB() : AppData.get().getSearchReportDB()).UpdateResult(reportID, null, (JSONObject)oDataRequest.m_oData);
						break;
					case 7:
						(oDataRequest.m_bLocalModeServerRequest ? AppData.get().getLocalSearchReportDB() : AppData.get().getSearchReportDB()).UpdateListResult(reportID, null, (JSONObject)oDataRequest.m_oData);
						break;
					case 6:
						(oDataRequest.m_bLocalModeServerRequest ? AppData.get().getLocalSearchReportDB() : AppData.get().getSearchReportDB()).DeleteResult(reportID, null, (JSONObject)oDataRequest.m_oData);
						break;
					}
					break;
				}
				// Action 3 replaces the stored notifications from the response, action 4 sets one
				// message's read flag, and action 6 deletes one message.
				case AppDataRequest.OBJECT_NOTIFICATION:
				{
					int nAction = oDataRequest.m_nAction;
					switch (nAction)
					{
					case 3:
						AppData.get().getNotificationDB().Update(oResponse);
						break;
					case 4:
					{
						string szMessageID = oDataRequest.m_oArgs.get("MessageID");
						string szRead = oDataRequest.m_oArgs.get("Read");
						// The message is marked read only when the Read argument is exactly "1".
						// Any other value marks it unread.
						AppData.get().getNotificationDB().Update(szMessageID, szRead.CompareTo("1") == 0);
						break;
					}
					case 6:
					{
						string szMessageID = oDataRequest.m_oArgs.get("MessageID");
						AppData.get().getNotificationDB().Delete(szMessageID);
						break;
					}
					}
					break;
				}
				// Action 3 writes the form list as list.txt in the map's form folder, and action 2
				// writes a single form as MasterFormID.txt.
				case AppDataRequest.OBJECT_MASTERFORM:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction == 3)
						{
							string szListMapID = oDataRequest.m_oArgs.get("MapID");
							szFile = System.IO.Path.Combine(getFormDir(szListMapID), "list.txt");
							m_oCacheWriter.WriteRecord(szFile, oResponse);
						}
						break;
					}
					string szMapID = oDataRequest.m_oArgs.get("MapID");
					string szMasterFormID = oDataRequest.m_oArgs.get("MasterFormID");
					szFile = CombineInDir(getFormDir(szMapID), szMasterFormID + ".txt");
					m_oCacheWriter.WriteRecord(szFile, oResponse);
					break;
				}
				case AppDataRequest.OBJECT_HELPFILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = System.IO.Path.Combine(getHelpFileDir(szMapID), "list.txt");
						m_oCacheWriter.WriteRecord(szFile, oResponse);
					}
					break;
				// Copies the zip whose path is in the request data to MapID.zip in the map folder.
				// It is unpacked there only if MapID.txt does not exist yet. For example, MapID m1
				// gives m1.zip and is unpacked only while m1.txt is absent.
				case AppDataRequest.OBJECT_LOCALMAPZIPFILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string mapDir = getMapDir();
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = CombineInDir(mapDir, szMapID + ".zip");
						string szSourceFile = (string)oDataRequest.m_oData;
						App.e("debug", "copy file: " + szSourceFile + " -> " + szFile);
						FileUtils.CopyFile(szSourceFile, szFile);
						string szInfoFile = CombineInDir(mapDir, szMapID + ".txt");
						if (!File.Exists(szInfoFile))
						{
							App.e("debug", "unzip: " + szFile + " -> " + mapDir);
							FileUtils.UnpackZipFile(szFile, mapDir);
						}
						App.e("debug", "unzip: " + File.Exists(szInfoFile));
					}
					break;
				// Feature changes go to the feature folder of map, layer and table. getGeoCacheDB
				// runs first, so m_oGeoCacheDB is guaranteed to be set for the UpdateCache call
				// further down.
				case AppDataRequest.OBJECT_FEATURE:
				{
					GeoCacheDB geoCacheDB = getGeoCacheDB();
					string szMapID = oDataRequest.m_oArgs.get("MapID");
					string szLayerID = oDataRequest.m_oArgs.get("LayerID");
					string szTableID = oDataRequest.m_oArgs.get("TableID");
					string featureDir = getFeatureDir(szMapID, szLayerID, szTableID);
					szFile = System.IO.Path.Combine(featureDir, "list.txt");
					string alternateCacheDir = null;
					// With a FilterLayerID, every create, update and delete is repeated in that
					// layer's own feature folder, whose table ID equals its layer ID, so both
					// copies stay in step.
					string filterLayerID = oDataRequest.m_oArgs.get("FilterLayerID");
					if (filterLayerID != null && filterLayerID.Length > 0)
					{
						alternateCacheDir = getFeatureDir(szMapID, filterLayerID, filterLayerID);
					}
					int nAction = oDataRequest.m_nAction;
					switch (nAction)
					{
					// A feature list response. When Count and TileBox are both given, the tile's
					// state in GeoCacheDB is updated before the features are written.
					case 3:
					{
						GeoBBox geoBBox = null;
						bool updateCache = false;
						JSONArray features = JsonUtils.getArray(oResponse, "features");
						if (features != null)
						{
							int nFound = features.Length();
							string szCount = oDataRequest.m_oArgs.get("Count");
							string szStartIndex = oDataRequest.m_oArgs.get("StartIndex");
							string szTileBox = oDataRequest.m_oArgs.get("TileBox");
							// StartIndex is parsed only on this branch, alongside Count, so the
							// two must arrive together with TileBox.
							if (szCount != null && szCount.Length > 0 && szTileBox != null && szTileBox.Length > 0)
							{
								int nCount = int.Parse(szCount);
								int nStartIndex = int.Parse(szStartIndex);
								// A page with fewer features than requested marks the tile as
								// finished. For example, Count 100, StartIndex 200 and 37 features
								// give a flag of 1 and a next index of 237, while a full page of
								// 100 gives a flag of 0 and 300.
								updateCache = nFound < nCount;
								geoBBox = new GeoBBox();
								// TileBox is given in the order lat min, lon min, lat max, lon
								// max. It is parsed with the invariant culture, so a decimal point
								// is expected whatever the device locale.
								string[] boxParts = StrUtils.split(szTileBox, ',');
								geoBBox.m_nLatMin = double.Parse(boxParts[0], CultureInfo.InvariantCulture);
								geoBBox.m_nLonMin = double.Parse(boxParts[1], CultureInfo.InvariantCulture);
								geoBBox.m_nLatMax = double.Parse(boxParts[2], CultureInfo.InvariantCulture);
								geoBBox.m_nLonMax = double.Parse(boxParts[3], CultureInfo.InvariantCulture);
								m_oGeoCacheDB.UpdateCache(szLayerID, geoBBox, updateCache ? 1 : 0, nStartIndex + nFound);
							}
						}
						// Age is required on this path: it is parsed without a default, so a
						// missing Age throws and the whole write is logged and skipped.
						long nAge = long.Parse(oDataRequest.m_oArgs.get("Age"));
						m_oCacheWriter.WriteFeatures(geoCacheDB, szLayerID, featureDir, oResponse, nAge);
						// The delete pass over the tile box runs only on a finished tile and only
						// after the new features have been written, both with the same age.
						if (updateCache && geoBBox != null)
						{
							m_oCacheWriter.WriteDeleteFeatures(geoCacheDB, szLayerID, featureDir, geoBBox, nAge);
						}
						break;
					}
					// Create stamps the feature with the current time. The same time is used for
					// the filter layer's copy, so both copies carry one timestamp.
					case 1:
					{
						long nTime = StrUtils.getTimeMillis();
						m_oCacheWriter.WriteNewFeature(geoCacheDB, szLayerID, featureDir, (JSONObject)oDataRequest.m_oData, nTime);
						if (alternateCacheDir != null)
						{
							m_oCacheWriter.WriteNewFeature(geoCacheDB, filterLayerID, alternateCacheDir, (JSONObject)oDataRequest.m_oData, nTime);
						}
						break;
					}
					// Update works like create, using the request data as the feature, stamped
					// once with the current time for both folders.
					case 4:
					{
						long nTime = StrUtils.getTimeMillis();
						m_oCacheWriter.WriteUpdateFeature(geoCacheDB, szLayerID, featureDir, (JSONObject)oDataRequest.m_oData, nTime);
						if (alternateCacheDir != null)
						{
							m_oCacheWriter.WriteUpdateFeature(geoCacheDB, filterLayerID, alternateCacheDir, (JSONObject)oDataRequest.m_oData, nTime);
						}
						break;
					}
					// Delete is keyed by the FeatureID argument. The request data is not used.
					case 6:
					{
						string featureID = oDataRequest.m_oArgs.get("FeatureID");
						m_oCacheWriter.WriteDeleteFeature(geoCacheDB, szLayerID, featureID, featureDir);
						if (alternateCacheDir != null)
						{
							m_oCacheWriter.WriteDeleteFeature(geoCacheDB, filterLayerID, featureID, alternateCacheDir);
						}
						break;
					}
					}
					break;
				}
				// Form data writes handle only action 4 (save a form file and status) and action 6
				// (reset a status). Other actions fall through without writing anything.
				case AppDataRequest.OBJECT_FORM_DATA:
				{
					int nAction = oDataRequest.m_nAction;
					switch (nAction)
					{
					case 4:
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szMapFileID = oDataRequest.m_oArgs.get("MapFileID");
						string szFormPreDataID = oDataRequest.m_oArgs.get("FormPreDataID");
						string newValue = oDataRequest.m_oArgs.get("FormStatus");
						// The filled form is copied from the path in the request data to
						// MapFileID.xml in the map's form folder.
						szFile = CombineInDir(getFormDir(szMapID), szMapFileID + ".xml");
						FileUtils.CopyFile((string)oDataRequest.m_oData, szFile);
						// The status is written only when both the pre-data ID and the new status
						// are non-empty. With bMustExist set, the pre-data feature file has to
						// exist already.
						if (szFormPreDataID != null && szFormPreDataID.Length > 0 && newValue != null && newValue.Length > 0)
						{
							szFile = CombineInDir(getFeatureDir(szMapID, "data-forms-pre-data", "data-forms-pre-data"), szFormPreDataID + ".txt");
							m_oCacheWriter.WriteFeaturePropertyUpdate(szFile, PlaceMarkData.ToFieldName("Form Status"), newValue, bMustExist: true);
						}
						break;
					}
					// Resets the linked pre-data record's Form Status to Pending, in the same
					// feature file that action 4 updates.
					case 6:
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szFormPreDataID = oDataRequest.m_oArgs.get("FormPreDataID");
						if (szFormPreDataID != null && szFormPreDataID.Length > 0)
						{
							szFile = CombineInDir(getFeatureDir(szMapID, "data-forms-pre-data", "data-forms-pre-data"), szFormPreDataID + ".txt");
							m_oCacheWriter.WriteFeaturePropertyUpdate(szFile, PlaceMarkData.ToFieldName("Form Status"), "Pending", bMustExist: true);
						}
						break;
					}
					}
					break;
				}
				// These four object types share one flow: pick a file ID, build the target path by
				// type, then copy the file named in the request data into it.
				case AppDataRequest.OBJECT_MAPFILE:
				case AppDataRequest.OBJECT_MASTERFORM_FILE:
				case AppDataRequest.OBJECT_MASTERFORM_HTML_FILE:
				case AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ || oDataRequest.m_nAction == AppDataRequest.ACTION_CREATE || oDataRequest.m_nAction == AppDataRequest.ACTION_UPDATE_ROTATE || oDataRequest.m_nAction == AppDataRequest.ACTION_UPDATE)
					{
						string szFileID;
						// Reads take the ID from the URL, except that HTML forms use MasterFormID
						// and PDF-to-JDF upgrades use FileID. Creates use NewID, and both kinds of
						// update use MapFileID.
						if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
						{
							szFileID = AppDataLogin.GetMapFileID(oDataRequest.m_oArgs.get("URL"));
							if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MASTERFORM_HTML_FILE)
							{
								szFileID = oDataRequest.m_oArgs.get("MasterFormID");
							}
							if (oDataRequest.m_nObject == AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)
							{
								szFileID = oDataRequest.m_oArgs.get("FileID");
							}
						}
						else if (oDataRequest.m_nAction == AppDataRequest.ACTION_CREATE)
						{
							szFileID = oDataRequest.m_oArgs.get("NewID");
						}
						else
						{
							szFileID = oDataRequest.m_oArgs.get("MapFileID");
						}
						// The same path rules appear in ReadFromCache and AddCacheControl: .jpg in
						// the table's mapfile folder, and .pdf, .jdf or .html in the map's form
						// folder.
						if (szFileID != null)
						{
							string szMapID = oDataRequest.m_oArgs.get("MapID");
							string szLayerID = oDataRequest.m_oArgs.get("LayerID");
							string szTableID = oDataRequest.m_oArgs.get("TableID");
							if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE)
							{
								szFile = CombineInDir(getMapFileDir(szMapID, szLayerID, szTableID), szFileID + ".jpg");
							}
							else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MASTERFORM_FILE)
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".pdf");
							}
							else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".jdf");
							}
							else
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".html");
							}
							string szSourceFile = (string)oDataRequest.m_oData;
							FileUtils.CopyFile(szSourceFile, szFile);
							// When DeleteFileOnCache is exactly "true", the source is removed
							// after the copy, so the file is moved into the cache.
							string szDeleteFile = oDataRequest.m_oArgs.get("DeleteFileOnCache");
							if (szDeleteFile != null && szDeleteFile.CompareTo("true") == 0)
							{
								File.Delete(szSourceFile);
							}
						}
					}
					break;
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.Record", ex);
			}
		}

		/// <summary>
		/// Returns cached data for a request, or null when the caller should fetch from the server
		/// instead. For file-type objects, the cached file is copied to the path given in the
		/// request data, or that path is placed into the request data, and an empty JSONObject is
		/// returned only to signal a hit. Errors are logged, and whatever result was built by then
		/// is returned.
		/// </summary>
		public JSONObject ReadFromCache(AppDataRequest oDataRequest)
		{
			JSONObject oResult = null;
			try
			{
				string szFile = null;
				// A null request is a miss.
				if (oDataRequest == null)
				{
					return oResult;
				}
				switch (oDataRequest.m_nObject)
				{
				case AppDataRequest.OBJECT_MAP:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction != 3)
						{
							break;
						}
						szFile = System.IO.Path.Combine(getMapDir(), "list.txt");
						// Each record read is gated by CheckLocalCacheControl, which rejects a
						// missing file before any read is attempted.
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					szFile = CombineInDir(getMapDir(), oDataRequest.m_oArgs.get("MapID") + ".txt");
					if (!CheckLocalCacheControl(oDataRequest, szFile))
					{
						return null;
					}
					oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
					return oResult;
				}
				case AppDataRequest.OBJECT_DICTIONARY:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction != 3)
						{
							break;
						}
						szFile = System.IO.Path.Combine(getCacheDir(), "dd_list.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					szFile = CombineInDir(getCacheDir(), "dd_" + oDataRequest.m_oArgs.get("DictUUID") + ".txt");
					if (!CheckLocalCacheControl(oDataRequest, szFile))
					{
						return null;
					}
					oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
					return oResult;
				}
				case AppDataRequest.OBJECT_SERVER:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						szFile = System.IO.Path.Combine(getSysMapDir(), "servers.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					break;
				case AppDataRequest.OBJECT_APKUPDATE:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction != 3)
						{
							break;
						}
						szFile = System.IO.Path.Combine(getTopCacheDir(), "apkupdate.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					szFile = System.IO.Path.Combine(getTopCacheDir(), "update.apk");
					// The existence check comes before the cache-control check. A missing
					// update.apk falls out of the switch with a null result.
					if (File.Exists(szFile))
					{
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						string szTargetFile = (string)oDataRequest.m_oData;
						FileUtils.CopyFile(szFile, szTargetFile);
						oResult = new JSONObject();
						App.e("AppDataCache.ReadFromCache", "file[  " + szFile);
					}
					break;
				}
				case AppDataRequest.OBJECT_MAPCONFIG:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						szFile = System.IO.Path.Combine(getMapDir(oDataRequest.m_oArgs.get("MapID")), "config.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					break;
				case AppDataRequest.OBJECT_LAYER:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = CombineInDir(getLayerDir(szMapID), oDataRequest.m_oArgs.get("LayerID") + ".txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					break;
				case AppDataRequest.OBJECT_TABLE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szLayerID = oDataRequest.m_oArgs.get("LayerID");
						szFile = CombineInDir(getTableDir(szMapID, szLayerID), oDataRequest.m_oArgs.get("TableID") + ".txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					break;
				// Action ACTION_READ_LIST reads the tile list. ACTION_READ serves a single tile
				// image by path instead of by content.
				case AppDataRequest.OBJECT_LAYER_TILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szLayerID = oDataRequest.m_oArgs.get("LayerID");
						szFile = getTileListFile(szMapID, szLayerID);
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						string szLayerID = oDataRequest.m_oArgs.get("LayerID");
						string szTileID = oDataRequest.m_oArgs.get("TileID");
						szFile = getTileFile(szMapID, szLayerID, szTileID);
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						// The caller receives the cached tile's path in the request data. The
						// empty object only marks the hit.
						oDataRequest.m_oData = szFile;
						oResult = new JSONObject();
						return oResult;
					}
					break;
				case AppDataRequest.OBJECT_SEARCHREPORT:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction != 3)
						{
							break;
						}
						szFile = System.IO.Path.Combine(getSearchDir(oDataRequest.m_oArgs.get("MapID")), "search.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					// Same path as the write in RecordEx. On a hit, the cached reports are
					// registered with the search database again, exactly as when they were first
					// written.
					string szReportID = oDataRequest.m_oArgs.get("ReportID");
					AppData appData = AppData.get();
					szFile = CombineInDir(getSearchDir(oDataRequest.m_oArgs.get("MapID")), szReportID + ".txt");
					if (!CheckLocalCacheControl(oDataRequest, szFile))
					{
						return null;
					}
					oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
					if (oResult != null)
					{
						JSONArray reports = JsonUtils.getArray(oResult, "reports");
						if (reports != null)
						{
							for (int i = 0; i < reports.Length(); i++)
							{
								JSONObject child = JsonUtils.getChild(reports, i);
								if (child != null)
								{
									SearchReport searchReport = ((GeoReader)appData.getAppDataReader()).GetSearchReport(child, bBaseData: false);
									if (searchReport != null)
									{
										(oDataRequest.m_bLocalModeServerRequest ? appData.getLocalSearchReportDB() : appData.getSearchReportDB()).initSearchReport(searchReport);
									}
								}
							}
						}
					}
					return oResult;
				}
				case AppDataRequest.OBJECT_SEARCH:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						// Search results come from the database only when offline, for local
						// requests, or when m_nUseCache is 0. Any other setting goes to the
						// server.
						if (!isOffline() && !isAppLocalModeLocalRequest(oDataRequest) && oDataRequest.m_nUseCache != 0)
						{
							return null;
						}
						string szReportID = oDataRequest.m_oArgs.get("ReportID");
						string szQueryJson = oDataRequest.m_oArgs.get("QueryJson");
						string szPickListID = oDataRequest.m_oArgs.get("PickListID");
						// StartIndex and Count are required here. A missing value makes int.Parse
						// throw, which is logged and ends in a null result.
						int nStartIndex = int.Parse(oDataRequest.m_oArgs.get("StartIndex"));
						int nCount = int.Parse(oDataRequest.m_oArgs.get("Count"));
						oResult = (oDataRequest.m_bLocalModeServerRequest ? AppData.get().getLocalSearchReportDB() : AppData.get().getSearchReportDB()).GetSearch(szReportID, szQueryJson, szPickListID, nStartIndex, nCount);
						// When the request carries a raw-result holder, it also receives the
						// result's text form.
						if (oResult != null && oDataRequest.m_oRawResult != null)
						{
							oDataRequest.m_oRawResult.setData(oResult.ToString());
						}
						return oResult;
					}
					break;
				case AppDataRequest.OBJECT_NOTIFICATION:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = new JSONObject();
						oResult.Put("notifications", new JSONArray());
						return oResult;
					}
					break;
				case AppDataRequest.OBJECT_MASTERFORM:
				{
					int nAction = oDataRequest.m_nAction;
					if (nAction != 2)
					{
						if (nAction != 3)
						{
							break;
						}
						string szListMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = System.IO.Path.Combine(getFormDir(szListMapID), "list.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					string szMapID = oDataRequest.m_oArgs.get("MapID");
					string szMasterFormID = oDataRequest.m_oArgs.get("MasterFormID");
					szFile = CombineInDir(getFormDir(szMapID), szMasterFormID + ".txt");
					if (!CheckLocalCacheControl(oDataRequest, szFile))
					{
						return null;
					}
					oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
					return oResult;
				}
				case AppDataRequest.OBJECT_HELPFILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ_LIST)
					{
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = System.IO.Path.Combine(getHelpFileDir(szMapID), "list.txt");
						if (!CheckLocalCacheControl(oDataRequest, szFile))
						{
							return null;
						}
						oResult = m_oCacheReader.ReadRecord(szFile, oDataRequest);
						return oResult;
					}
					break;
				// Confirms that the map zip is already cached and unpacks it if MapID.txt is
				// missing, mirroring the write path. The zip is not copied out; the empty object
				// only reports that it is present.
				case AppDataRequest.OBJECT_LOCALMAPZIPFILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string mapDir = getMapDir();
						string szMapID = oDataRequest.m_oArgs.get("MapID");
						szFile = CombineInDir(mapDir, szMapID + ".zip");
						if (File.Exists(szFile))
						{
							if (!CheckLocalCacheControl(oDataRequest, szFile))
							{
								return null;
							}
							string szInfoFile = CombineInDir(mapDir, szMapID + ".txt");
							if (!File.Exists(szInfoFile))
							{
								App.e("debug", "unzip: " + szFile + " -> " + mapDir);
								FileUtils.UnpackZipFile(szFile, mapDir);
							}
							App.e("debug", "unzip: " + File.Exists(szInfoFile));
							oResult = new JSONObject();
							App.e("AppDataCache.ReadFromCache", "file[  " + szFile);
						}
					}
					break;
				// Feature reads go through GeoCacheDB and the feature folder. Action 3 reads a
				// page of features and action 2 reads one feature.
				case AppDataRequest.OBJECT_FEATURE:
				{
					string szMapID = oDataRequest.m_oArgs.get("MapID");
					string szLayerID = oDataRequest.m_oArgs.get("LayerID");
					string szTableID = oDataRequest.m_oArgs.get("TableID");
					string cacheDir = getFeatureDir(szMapID, szLayerID, szTableID);
					int nAction = oDataRequest.m_nAction;
					switch (nAction)
					{
					case 3:
					{
						// Feature lists are served from the cache only when offline or for local
						// requests. Any other request returns null and goes to the server.
						if (!isOffline() && !isAppLocalModeLocalRequest(oDataRequest))
						{
							return null;
						}
						string szFilter = oDataRequest.m_oArgs.get("Filter");
						// With Filter set to "1", features are selected by the BBox argument and
						// the age check is skipped. Count defaults to 1 and StartIndex to 0 when
						// they are absent or empty.
						if (szFilter != null && szFilter.Equals("1"))
						{
							int nMax = 1;
							string szCount = oDataRequest.m_oArgs.get("Count");
							if (szCount != null && szCount.Length > 0)
							{
								nMax = int.Parse(szCount);
							}
							int nStartIndex = 0;
							string szStartIndex = oDataRequest.m_oArgs.get("StartIndex");
							if (szStartIndex != null && szStartIndex.Length > 0)
							{
								nStartIndex = int.Parse(szStartIndex);
							}
							// BBox has the same order and number format as TileBox: lat min, lon
							// min, lat max, lon max, with a decimal point.
							string[] bboxParts = oDataRequest.m_oArgs.get("BBox").Split(',');
							GeoBBox extent = new GeoBBox
							{
								m_nLatMin = double.Parse(bboxParts[0], CultureInfo.InvariantCulture),
								m_nLonMin = double.Parse(bboxParts[1], CultureInfo.InvariantCulture),
								m_nLatMax = double.Parse(bboxParts[2], CultureInfo.InvariantCulture),
								m_nLonMax = double.Parse(bboxParts[3], CultureInfo.InvariantCulture)
							};
							oResult = m_oCacheReader.ReadFeatures(getGeoCacheDB(), szLayerID, cacheDir, nStartIndex, nMax, extent, oDataRequest);
							return oResult;
						}
						// Without a filter, the TileBox extent is used and the request's
						// m_nUseCache is checked first, so a value of 2 returns null before any
						// read.
						if (!CheckLocalCacheControlAge(oDataRequest))
						{
							return null;
						}
						int nTileMax = 1;
						string szTileCount = oDataRequest.m_oArgs.get("Count");
						if (szTileCount != null && szTileCount.Length > 0)
						{
							nTileMax = int.Parse(szTileCount);
						}
						int nTileStartIndex = 0;
						string szTileStartIndex = oDataRequest.m_oArgs.get("StartIndex");
						if (szTileStartIndex != null && szTileStartIndex.Length > 0)
						{
							nTileStartIndex = int.Parse(szTileStartIndex);
						}
						string[] tileBoxParts = StrUtils.split(oDataRequest.m_oArgs.get("TileBox"), ',');
						GeoBBox tileExtent = new GeoBBox
						{
							m_nLatMin = double.Parse(tileBoxParts[0], CultureInfo.InvariantCulture),
							m_nLonMin = double.Parse(tileBoxParts[1], CultureInfo.InvariantCulture),
							m_nLatMax = double.Parse(tileBoxParts[2], CultureInfo.InvariantCulture),
							m_nLonMax = double.Parse(tileBoxParts[3], CultureInfo.InvariantCulture)
						};
						oResult = m_oCacheReader.ReadFeatures(getGeoCacheDB(), szLayerID, cacheDir, nTileStartIndex, nTileMax, tileExtent, oDataRequest);
						// Online, outside local mode and with m_nUseCache 1, the page is rejected
						// when the session started after the result's max_age. For example, a
						// session start of 1000 with max_age 900 returns null, and max_age 1200
						// returns the page.
						if (!isAppLocalMode() && !isOffline() && oDataRequest.m_nUseCache == 1)
						{
							long nMaxAge = oResult.GetLong("max_age");
							if (m_nSessionStartTime > nMaxAge)
							{
								return null;
							}
						}
						return oResult;
					}
					// Single feature read, gated by the same age rules as the list path. It has no
					// offline requirement before the read.
					case 2:
						if (!CheckLocalCacheControlAge(oDataRequest))
						{
							return null;
						}
						string szFeatureID = oDataRequest.m_oArgs.get("FeatureID");
						oResult = m_oCacheReader.ReadFeature(getGeoCacheDB(), szLayerID, cacheDir, szFeatureID, oDataRequest);
						if (!isAppLocalMode() && !isOffline() && oDataRequest.m_nUseCache == 1)
						{
							long nMaxAge = oResult.GetLong("max_age");
							if (m_nSessionStartTime > nMaxAge)
							{
								return null;
							}
						}
						return oResult;
					}
					break;
				}
				case AppDataRequest.OBJECT_MAPFILE:
				case AppDataRequest.OBJECT_MASTERFORM_FILE:
				case AppDataRequest.OBJECT_MASTERFORM_HTML_FILE:
				case AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE:
					// Builds the same file path as RecordEx for a read. Only existing files are
					// considered, and each is passed to CheckLocalCacheControl first.
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szFileID = AppDataLogin.GetMapFileID(oDataRequest.m_oArgs.get("URL"));
						if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MASTERFORM_HTML_FILE)
						{
							szFileID = oDataRequest.m_oArgs.get("MasterFormID");
						}
						if (oDataRequest.m_nObject == AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)
						{
							szFileID = oDataRequest.m_oArgs.get("FileID");
						}
						if (szFileID != null)
						{
							string szMapID = oDataRequest.m_oArgs.get("MapID");
							string szLayerID = oDataRequest.m_oArgs.get("LayerID");
							string szTableID = oDataRequest.m_oArgs.get("TableID");
							if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE)
							{
								szFile = CombineInDir(getMapFileDir(szMapID, szLayerID, szTableID), szFileID + ".jpg");
							}
							else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MASTERFORM_FILE)
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".pdf");
							}
							else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".jdf");
							}
							else
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".html");
							}
							if (File.Exists(szFile))
							{
								if (!CheckLocalCacheControl(oDataRequest, szFile))
								{
									return null;
								}
								// The cached file is copied to the caller's target path, and the
								// empty object only reports that the copy happened.
								string szTargetFile = (string)oDataRequest.m_oData;
								FileUtils.CopyFile(szFile, szTargetFile);
								oResult = new JSONObject();
								App.e("AppDataCache.ReadFromCache", "file[  " + szFile);
							}
						}
					}
					break;
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.ReadFromCache", ex);
			}
			return oResult;
		}

		/// <summary>
		/// Decides whether an existing cached file may be used. A null or missing file fails.
		/// Offline, local requests and m_nUseCache 0 accept it. A value of 2 rejects it. A value of
		/// 1 accepts it only if it was written after the session began. Other values, or a failure
		/// inside the check, accept the file.
		/// </summary>
		protected bool CheckLocalCacheControl(AppDataRequest oDataRequest, string oFile)
		{
			try
			{
				if (oFile == null || !File.Exists(oFile))
				{
					return false;
				}
				if (isOffline() || isAppLocalModeLocalRequest(oDataRequest) || oDataRequest.m_nUseCache == 0)
				{
					return true;
				}
				if (oDataRequest.m_nUseCache == 2)
				{
					return false;
				}
				if (oDataRequest.m_nUseCache == 1)
				{
					// The session start is divided by 1000 (integer division) before the
					// comparison. For example, 5,000,800 becomes 5,000, so a modification time of
					// 5,001 passes and 5,000 does not.
					return m_nSessionStartTime / 1000 < FileUtils.LastModified(oFile);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.CheckLocalCacheControl", ex);
			}
			return true;
		}

		/// <summary>
		/// Same rules as CheckLocalCacheControl but without a file. Features carry their own
		/// max_age, so a value of 1 here passes and the freshness test is left to the caller.
		/// </summary>
		protected bool CheckLocalCacheControlAge(AppDataRequest oDataRequest)
		{
			try
			{
				if (isOffline() || isAppLocalModeLocalRequest(oDataRequest) || oDataRequest.m_nUseCache == 0)
				{
					return true;
				}
				if (oDataRequest.m_nUseCache == 2)
				{
					return false;
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.CheckLocalCacheControlAge", ex);
			}
			return true;
		}

		/// <summary>
		/// For file reads only, when the target file is already cached, this stamps the outgoing
		/// request with the file's modification time so the server can reply that nothing changed.
		/// The path rules must match those in RecordEx and ReadFromCache.
		/// </summary>
		public void AddCacheControl(AppDataRequest oDataRequest)
		{
			try
			{
				string szFile = null;
				if (oDataRequest == null)
				{
					return;
				}
				switch (oDataRequest.m_nObject)
				{
				case AppDataRequest.OBJECT_MAPFILE:
				case AppDataRequest.OBJECT_MASTERFORM_FILE:
				case AppDataRequest.OBJECT_MASTERFORM_HTML_FILE:
				case AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE:
					if (oDataRequest.m_nAction == AppDataRequest.ACTION_READ)
					{
						string szFileID = AppDataLogin.GetMapFileID(oDataRequest.m_oArgs.get("URL"));
						if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MASTERFORM_HTML_FILE)
						{
							szFileID = oDataRequest.m_oArgs.get("MasterFormID");
						}
						if (oDataRequest.m_nObject == AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)
						{
							szFileID = oDataRequest.m_oArgs.get("FileID");
						}
						if (szFileID != null)
						{
							string szMapID = oDataRequest.m_oArgs.get("MapID");
							string szLayerID = oDataRequest.m_oArgs.get("LayerID");
							string szTableID = oDataRequest.m_oArgs.get("TableID");
							if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MAPFILE)
							{
								szFile = CombineInDir(getMapFileDir(szMapID, szLayerID, szTableID), szFileID + ".jpg");
							}
							else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_MASTERFORM_FILE)
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".pdf");
							}
							else if (oDataRequest.m_nObject == AppDataRequest.OBJECT_UPGRADE_PDF_TO_JDF_FILE)
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".jdf");
							}
							else
							{
								szFile = CombineInDir(getFormDir(szMapID), szFileID + ".html");
							}
							// A file that is not cached adds no header, so the server sends the
							// full content.
							if (File.Exists(szFile))
							{
								App.e("AppDataCache", "exists: " + szFile);
								AddCacheModifiedHeader(oDataRequest, FileUtils.LastModified(szFile));
							}
						}
					}
					break;
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.WriteRecord", ex);
			}
		}

		/// <summary>
		/// Converts the stored time with StrUtils.ToDateTime, moves it to UTC and sets it as the
		/// request's IfModifiedSince. Failures are logged, and the request goes out without the
		/// header.
		/// </summary>
		protected void AddCacheModifiedHeader(AppDataRequest oDataRequest, long nTime)
		{
			try
			{
				DateTime dateTime = StrUtils.ToDateTime(nTime).ToUniversalTime();
				string szDate = dateTime.ToString("ddd, dd MMM yyyy HH:mm:ss \"GMT\"");
				// The pattern produces 29 characters when the year has four digits, so the cut
				// keeps the whole string. This text is only logged; the header is set from the
				// DateTime value itself.
				szDate = szDate.Substring(0, 29);
				App.e("If-Modified-Since", szDate);
				oDataRequest.m_oRequest.IfModifiedSince = dateTime;
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.AddCacheModifiedHeader", ex);
			}
		}

		/// <summary>
		/// Root of all cached data: a PointManTE21 folder on Android external storage, created if
		/// missing. On failure, the combined path, or null if combining failed, is still returned
		/// after logging.
		/// </summary>
		protected string getBaseCacheDir()
		{
			string result = null;
			try
			{
				result = System.IO.Path.Combine(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "PointManTE21");
				if (!Directory.Exists(result))
				{
					Directory.CreateDirectory(result);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getBaseCacheDir", ex);
			}
			return result;
		}

		/// <summary>
		/// The shared Cache folder, outside every user folder. It holds top-level files such as the
		/// APK data and the per-user subfolders.
		/// </summary>
		public string getTopCacheDir()
		{
			string result = null;
			try
			{
				result = System.IO.Path.Combine(getBaseCacheDir(), "Cache");
				if (!Directory.Exists(result))
				{
					Directory.CreateDirectory(result);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTopCacheDir", ex);
			}
			return result;
		}

		/// <summary>
		/// The current user's folder, Cache/&lt;user ID&gt;. Every per-map path is built from it,
		/// so changing the user ID switches the whole tree.
		/// </summary>
		protected string getCacheDir()
		{
			string szDir = null;
			try
			{
				szDir = System.IO.Path.Combine(getBaseCacheDir(), "Cache");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, m_szUserID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getCacheDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Fixed folder Cache/u0, independent of the current user. It holds shared data such as the
		/// server list and the local search database.
		/// </summary>
		protected string getSysCacheDir()
		{
			string szDir = null;
			try
			{
				szDir = System.IO.Path.Combine(getBaseCacheDir(), "Cache");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "u0");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getSysCacheDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Cache/&lt;user&gt;/map, which holds the map list and the MapID.txt records beside each
		/// map's own folder.
		/// </summary>
		public string getMapDir()
		{
			string szDir = null;
			try
			{
				szDir = System.IO.Path.Combine(getCacheDir(), "map");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getMapDir", ex);
			}
			return szDir;
		}

		protected string getSysMapDir()
		{
			string szDir = null;
			try
			{
				szDir = System.IO.Path.Combine(getSysCacheDir(), "map");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getSysMapDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Folder of a single map, checked by CombineInDir so that the ID cannot point outside the
		/// map folder.
		/// </summary>
		public string getMapDir(string szMapID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getMapDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Per-map marker files: this and the next two getters create the map folder and return a
		/// fixed file name inside it, without creating the file.
		/// </summary>
		protected string getMapOfflineFile(string szMapID)
		{
			string result = null;
			try
			{
				string szMapDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szMapDir))
				{
					Directory.CreateDirectory(szMapDir);
				}
				result = System.IO.Path.Combine(szMapDir, "offline.txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getAppOfflineFile", ex);
			}
			return result;
		}

		protected string getMapSoftOfflineFile(string szMapID)
		{
			string result = null;
			try
			{
				string szMapDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szMapDir))
				{
					Directory.CreateDirectory(szMapDir);
				}
				result = System.IO.Path.Combine(szMapDir, "soft_offline.txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getAppOfflineFile", ex);
			}
			return result;
		}

		protected string getMapOpenedFile(string szMapID)
		{
			string result = null;
			try
			{
				string szMapDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szMapDir))
				{
					Directory.CreateDirectory(szMapDir);
				}
				result = System.IO.Path.Combine(szMapDir, "opened.txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getMapOpenedFile", ex);
			}
			return result;
		}

		/// <summary>
		/// Per-map database files follow the same pattern, creating the map folder and returning
		/// the path of a file inside it.
		/// </summary>
		public string getMapNotificationDbFile(string szMapID)
		{
			string result = null;
			try
			{
				string szMapDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szMapDir))
				{
					Directory.CreateDirectory(szMapDir);
				}
				result = System.IO.Path.Combine(szMapDir, "notify.db");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getMapNotificationDbFile", ex);
			}
			return result;
		}

		/// <summary>
		/// The local project database sits directly in the user's map folder rather than in any
		/// single map's folder.
		/// </summary>
		public string getLocalProjectDbFile()
		{
			string result = null;
			try
			{
				result = System.IO.Path.Combine(getMapDir(), "localproject.db");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getLocalProjectDbFile", ex);
			}
			return result;
		}

		public string getMapSearchReportDbFile(string szMapID)
		{
			string result = null;
			try
			{
				string szMapDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szMapDir))
				{
					Directory.CreateDirectory(szMapDir);
				}
				result = System.IO.Path.Combine(szMapDir, "search.db");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getMapSearchReportDbFile", ex);
			}
			return result;
		}

		/// <summary>
		/// Stored in the shared system map folder, so it stays the same when the user changes.
		/// </summary>
		public string getLocalSearchReportDbFile()
		{
			string result = null;
			try
			{
				result = System.IO.Path.Combine(getSysMapDir(), "search.db");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getSysSearchReportDbFile", ex);
			}
			return result;
		}

		/// <summary>
		/// Created on first use and reused after that. The instance is not tied to any map ID.
		/// </summary>
		public GeoCacheDB getGeoCacheDB()
		{
			if (m_oGeoCacheDB == null)
			{
				m_oGeoCacheDB = new GeoCacheDB();
			}
			return m_oGeoCacheDB;
		}

		public string getGeoCacheDbFile(string szMapID)
		{
			string result = null;
			try
			{
				string szMapDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szMapDir))
				{
					Directory.CreateDirectory(szMapDir);
				}
				result = System.IO.Path.Combine(szMapDir, "geocache.db");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getGeoCacheDbFile", ex);
			}
			return result;
		}

		public void upgradeGeoCacheDb(string szMapID)
		{
		}

		/// <summary>
		/// Layer records live in map/&lt;MapID&gt;/layer. Each folder level is created if it does
		/// not exist yet, as in the other directory getters.
		/// </summary>
		public string getLayerDir(string szMapID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "layer");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getLayerDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Search records live in map/&lt;MapID&gt;/search, which holds search.txt and ReportID.txt
		/// files.
		/// </summary>
		public string getSearchDir(string szMapID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "search");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getSearchDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Forms live in map/&lt;MapID&gt;/form: the form list and records, PDF, JDF and HTML
		/// files, and saved form XML.
		/// </summary>
		protected string getFormDir(string szMapID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "form");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getFormDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Help file lists live in map/&lt;MapID&gt;/help.
		/// </summary>
		protected string getHelpFileDir(string szMapID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "help");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getHelpFileDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Transaction files live in map/&lt;MapID&gt;/tx. The getters below name the log, each
		/// request and each request's data inside it.
		/// </summary>
		protected string getTxDir(string szMapID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getMapDir(), szMapID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "tx");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTxDir", ex);
			}
			return szDir;
		}

		protected string getTxLogFile(string szMapID)
		{
			string result = null;
			try
			{
				result = System.IO.Path.Combine(getTxDir(szMapID), "list.txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTxListFile", ex);
			}
			return result;
		}

		protected string getTxRequestFile(string szMapID, string szTxID)
		{
			string result = null;
			try
			{
				result = CombineInDir(getTxDir(szMapID), szTxID + ".txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTxRequestFile", ex);
			}
			return result;
		}

		protected string getTxRequestDataFile(string szMapID, string szTxID)
		{
			string result = null;
			try
			{
				// A transaction ID of t9 gives t9.txt for the request and t9.data.txt for its
				// data, side by side.
				result = CombineInDir(getTxDir(szMapID), szTxID + ".data.txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTxRequestDataFile", ex);
			}
			return result;
		}

		/// <summary>
		/// Per-layer table folder, map/&lt;MapID&gt;/layer/&lt;LayerID&gt;/table. Both levels are
		/// created, and the layer ID is checked by CombineInDir.
		/// </summary>
		protected string getTableDir(string szMapID, string szLayerID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getLayerDir(szMapID), szLayerID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "table");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTableDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Tile folder for a layer, a sibling of its table folder, holding list.txt and TileID.png
		/// files.
		/// </summary>
		protected string getTileDir(string szMapID, string szLayerID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getLayerDir(szMapID), szLayerID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "tile");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTileDir", ex);
			}
			return szDir;
		}

		protected string getTileListFile(string szMapID, string szLayerID)
		{
			string result = null;
			try
			{
				result = System.IO.Path.Combine(getTileDir(szMapID, szLayerID), "list.txt");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTileListFile", ex);
			}
			return result;
		}

		public string getTileFile(string szMapID, string szLayerID, string szTileID)
		{
			string result = null;
			try
			{
				result = CombineInDir(getTileDir(szMapID, szLayerID), szTileID + ".png");
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getTileFile", ex);
			}
			return result;
		}

		/// <summary>
		/// For example, map m1, layer L2 and table T3 give
		/// .../Cache/&lt;user&gt;/map/m1/layer/L2/table/T3/feature, with every level created.
		/// </summary>
		public string getFeatureDir(string szMapID, string szLayerID, string szTableID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getTableDir(szMapID, szLayerID), szTableID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "feature");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getFeatureDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Same path as getFeatureDir but ending in mapfile, where the JPG map files are cached.
		/// </summary>
		protected string getMapFileDir(string szMapID, string szLayerID, string szTableID)
		{
			string szDir = null;
			try
			{
				szDir = CombineInDir(getTableDir(szMapID, szLayerID), szTableID);
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
				szDir = System.IO.Path.Combine(szDir, "mapfile");
				if (!Directory.Exists(szDir))
				{
					Directory.CreateDirectory(szDir);
				}
			}
			catch (Exception ex)
			{
				App.e("AppDataCache.getMapFileDir", ex);
			}
			return szDir;
		}

		/// <summary>
		/// Combines a folder with a name that often comes from request arguments, and throws
		/// IOException unless the full result is the folder itself or lies inside it. For example,
		/// "m1.txt" under /a/map passes, while "../x.txt" resolves to /a/x.txt and throws. Callers
		/// catch and log the error.
		/// </summary>
		private static string CombineInDir(string szDir, string szName)
		{
			string szPath = System.IO.Path.Combine(szDir, szName);
			string szBase = System.IO.Path.GetFullPath(szDir).TrimEnd(System.IO.Path.DirectorySeparatorChar);
			string szFull = System.IO.Path.GetFullPath(szPath);
			// The separator is appended before the prefix test so that a sibling such as /a/map2
			// is not taken as lying inside /a/map.
			if (szFull != szBase && !szFull.StartsWith(szBase + System.IO.Path.DirectorySeparatorChar, StringComparison.Ordinal))
			{
				throw new System.IO.IOException("Path is outside of " + szDir + ": " + szName);
			}
			// The path is returned as combined, not in its normalized full form.
			return szPath;
		}
	}
}
