/*
 * Fetches map layer tiles, either from the offline cache or over HTTP, and forwards offline/online
 * state and cache management calls to m_oCache. Both tile readers build a tile ID and a request,
 * put the map, layer and tile IDs into its arguments, and then ask the cache. If the app is
 * offline or the tile is cached, the cached value is returned at once. Otherwise the request is
 * sent with authorization and compression added, a 200 response is streamed into the tile file,
 * and any other status is logged and kept in m_szLastError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace PointManVS.db {

	public partial class AppData : AppDataLogin {

		/// <summary>
		/// Always returns a result tagged with nID and never throws; exceptions end up as
		/// m_szLastError. m_nStatus is set only when an HTTP response arrives, and file data stays
		/// unset when the download fails.
		/// </summary>
		public model.AppDataRawResult ReadLayerOsmTileRaw( model.GeoSource oSource, int x, int y, int z, int nID ) {
			model.AppDataRawResult raw = new model.AppDataRawResult();
			raw.m_nID = nID;
			try {
				string szTileID = model.LayerMapTile.buildTileID( x, y, z );
				string szRequestUrl = GetLayerTileUrl( oSource, x, y, z );
				
				var _request = (HttpWebRequest)WebRequest.Create( new Uri( szRequestUrl ) );
				// The arguments below are filled in before ReadFromCache receives this request, so
				// they are already present for the cache lookup.
				model.AppDataRequest oDataRequest = new model.AppDataRequest( 2, 8, _request, null );
				oDataRequest.m_oRawResult = raw;
				oDataRequest.m_oArgs.put( "MapID", oSource.m_szMapID );
				oDataRequest.m_oArgs.put( "LayerID", oSource.m_szLayerID );
				oDataRequest.m_oArgs.put( "TileID", szTileID );
				// Only this reader copies the source's cache setting; ReadLayerMTileRaw leaves
				// m_nUseCache at its default.
				oDataRequest.m_nUseCache = oSource.m_nUseCache;
				// get the file name
				string szTileFilename = m_oCache.getTileFile( oSource.m_szMapID, oSource.m_szLayerID, szTileID );
				// oCacheItem is only tested for null; the value handed back to the caller is read
				// from oDataRequest.m_oData.
				json.JSONObject oCacheItem = m_oCache.ReadFromCache( oDataRequest );
				// check cache or offline
				if( m_oCache.isOffline() || oCacheItem != null ) {
					// offline, or not a change, send back the same data again
					// send back the cache file
					string szValue = "/";
					// If the cache left no data, "/" is returned as the file data instead of null.
					if( oDataRequest.m_oData != null ) {
						szValue = (string)oDataRequest.m_oData;
					}
					oDataRequest.m_oRawResult.setFileData( szValue );
					return raw;
				}

				Stream oReadStream = null;
				HttpWebResponse oResponse = null;
				m_oLastErrors = null;

				// The tile user agent is set here, before authorization and compression are added;
				// the MTile reader does not set one.
				_request.UserAgent = MAP_TILE_USER_AGENT;

				// setRequest is paired with clearRequest at the end of the method, which runs
				// after both a download and a caught exception.
				AddAuthorization( oDataRequest.m_oRequest );
				AddCompression( oDataRequest.m_oRequest );
				setRequest( oDataRequest.m_oRequest );

				try {
					oDataRequest.m_oRequest.KeepAlive = true;
					oResponse = (HttpWebResponse)oDataRequest.m_oRequest.GetResponse();

				} catch (WebException webex) {
					// A protocol error such as 404 still carries a response, so its status and
					// body can be handled below. Failures with no response, such as a timeout, are
					// rethrown to the outer catch.
					if( webex.Status == WebExceptionStatus.ProtocolError ) {
						oResponse = webex.Response as HttpWebResponse;
						m_szLastError = webex.Message;
					}
					if( oResponse == null ) {
						throw webex;
					}
				}

				Int32 nHttpStatus = (Int32)oResponse.StatusCode;
				oDataRequest.m_oRawResult.m_nStatus = nHttpStatus;
				if( nHttpStatus == 200 ) {
					oReadStream = oResponse.GetResponseStream();
					// FileMode.Create overwrites any tile file already at this path, so a fresh
					// download replaces the cached copy.
					using( FileStream converted = new FileStream( szTileFilename, FileMode.Create, System.IO.FileAccess.Write ) ) {
						oReadStream.CopyTo( converted );
					}
					oDataRequest.m_oRawResult.setFileData( szTileFilename );
					oReadStream.Close();

				}
				else {
					// For a non-200 status the body is read as text only for logging.
					// m_szLastError becomes, for example, "404 Not Found", and the result keeps
					// the status but no file data.
					oReadStream = oResponse.GetResponseStream();
					if( oReadStream != null ) {
						try {
							StreamReader oTextRead = new StreamReader( oReadStream );
							string szReadingData = oTextRead.ReadToEnd();
							App.e( "AppData", szReadingData );
						}
						catch(Exception ex) {
							App.e( "AppData", ex );
						}
						oReadStream.Close();
					}
					m_szLastError = nHttpStatus.ToString() + " " + oResponse.StatusDescription;
					App.e( "AppData.ReadLayerTile", szRequestUrl );
					App.e( "AppData.ReadLayerTile", m_szLastError );

				}
			}
			catch(Exception ex) {
				m_szLastError = ex.Message;
				App.e( "AppData.ReadLayerOsmTileRaw", ex );
			}
			clearRequest();
			return raw;
		}

		/// <summary>
		/// Tile coordinates and IDs come from the URL query. For example,
		/// "?x=3&amp;y=5&amp;z=4&amp;MapID=m1&amp;id=L2" gives map m1, layer L2 and the tile ID for
		/// (3,5,4). A missing or non-numeric x, y or z makes Int32.Parse throw, which the outer
		/// catch records.
		/// </summary>
		public model.AppDataRawResult ReadLayerMTileRaw( int nID, Uri oUrl, model.ProjectData oProject ) {
			model.AppDataRawResult raw = new model.AppDataRawResult();
			raw.m_nID = nID;
			try {
				Dictionary<String, String> query = utils.HttpUtility.ParseQueryString( oUrl.Query );
				int x = Int32.Parse( query[ "x" ] );
				int y = Int32.Parse( query[ "y" ] );
				int z = Int32.Parse( query[ "z" ] );
				string szMapID = query[ "MapID" ];
				string szLayerID = query[ "id" ];

				string szTileID = model.LayerMapTile.buildTileID( x, y, z );
				
				HttpWebRequest _request = null;
				// On AWS the URL is rebuilt from the project, layer and coordinates; otherwise the
				// incoming URL is requested as is.
				if( isAWS() ) {
					string url = GetAwsMTileUrl( oProject, szLayerID, x, y, z );
                    App.e("MTile", url);
					_request = (HttpWebRequest)WebRequest.Create(url );
				}
				else {
					_request = (HttpWebRequest)WebRequest.Create( oUrl );
				}

				model.AppDataRequest oDataRequest = new model.AppDataRequest( 2, 8, _request, null );
				oDataRequest.m_oRawResult = raw;
				oDataRequest.m_oArgs.put( "MapID", szMapID );
				oDataRequest.m_oArgs.put( "LayerID", szLayerID );
				oDataRequest.m_oArgs.put( "TileID", szTileID );
				string szTileFilename = m_oCache.getTileFile( szMapID, szLayerID, szTileID );

				// Besides the offline and cached cases, a request that the cache classes as local
				// in app local mode is also answered from the cache. In this reader a null m_oData
				// is passed on to setFileData without the "/" fallback.
				json.JSONObject oCacheItem = m_oCache.ReadFromCache( oDataRequest );
				// check cache or offline
				if( m_oCache.isOffline() || m_oCache.isAppLocalModeLocalRequest( oDataRequest ) || oCacheItem != null ) {
					// offline, or not a change, send back the same data again
					// send back the cache file
					string szValue = (string)oDataRequest.m_oData;
					oDataRequest.m_oRawResult.setFileData( szValue );
					return raw;
				}

				Stream oReadStream = null;
				HttpWebResponse oResponse = null;
				m_oLastErrors = null;

				AddAuthorization( oDataRequest.m_oRequest );
				AddCompression( oDataRequest.m_oRequest );
				setRequest( oDataRequest.m_oRequest );

				try {
					oDataRequest.m_oRequest.KeepAlive = true;
					oResponse = (HttpWebResponse)oDataRequest.m_oRequest.GetResponse();

				} catch (WebException webex) {
					if( webex.Status == WebExceptionStatus.ProtocolError ) {
						oResponse = webex.Response as HttpWebResponse;
						m_szLastError = webex.Message;
					}
					if( oResponse == null ) {
						throw webex;
					}
				}

				Int32 nHttpStatus = (Int32)oResponse.StatusCode;
				oDataRequest.m_oRawResult.m_nStatus = nHttpStatus;
				if( nHttpStatus == 200 ) {
					oReadStream = oResponse.GetResponseStream();
					using( FileStream converted = new FileStream( szTileFilename, FileMode.Create, System.IO.FileAccess.Write ) ) {
						oReadStream.CopyTo( converted );
					}
					oDataRequest.m_oRawResult.setFileData( szTileFilename );
					oReadStream.Close();

				}
				else {
					oReadStream = oResponse.GetResponseStream();
					if( oReadStream != null ) {
						try {
							StreamReader oTextRead = new StreamReader( oReadStream );
							string szReadingData = oTextRead.ReadToEnd();
							App.e( "AppData", szReadingData );
						}
						catch(Exception ex) {
							App.e( "AppData", ex );
						}
						oReadStream.Close();
					}
					m_szLastError = nHttpStatus.ToString() + " " + oResponse.StatusDescription;
					App.e( "AppData.ReadLayerTile", oUrl.AbsoluteUri );
					App.e( "AppData.ReadLayerTile", m_szLastError );

				}
			}
			catch(Exception ex) {
				m_szLastError = ex.Message;
				App.e( "AppData.ReadLayerTile", ex );
			}
			clearRequest();
			return raw;
		}

		/// <summary>
		/// Copies five source identifiers into the request arguments. A failure is logged and not
		/// rethrown, so the arguments may be only partly filled.
		/// </summary>
		protected void AddSource( model.GeoSource oSource, model.AppDataRequest oDataRequest ) {
			try {
				oDataRequest.m_oArgs.put( "WorkspaceID", oSource.m_szWorkspaceID );
				oDataRequest.m_oArgs.put( "MapID", oSource.m_szMapID );
				oDataRequest.m_oArgs.put( "LayerID", oSource.m_szLayerID );
				oDataRequest.m_oArgs.put( "LayerUUID", oSource.m_szUUID );
				oDataRequest.m_oArgs.put( "TableID", oSource.m_szTableID );
			}
			catch(Exception ex) {
				App.e( "AppData.AddSource", ex );
			}
		}

		public bool isOffline() {
			return m_oCache.isOffline();
		}

		/// <summary>
		/// A map counts as offline if it is either soft or hard offline in the cache.
		/// </summary>
		public bool isMapOffline( string szMapID ) {
			return m_oCache.isMapSoftOffline( szMapID ) || m_oCache.isMapHardOffline( szMapID );
		}

		public bool isDBSoftOffline() {
			return m_oCache.isDBSoftOffline();
		}

		public void onNetworkChange( bool bOnline ) {
			m_oCache.onNetworkChanged( bOnline );
		}

		public long getWentOfflineTime( string szMapID ) {
			return m_oCache.getWentOfflineTime( szMapID );
		}

		public bool wasMapOpened( string szMapID ) {
			return m_oCache.wasMapOpened( szMapID );
		}

		public void setMapOpened( string szMapID, bool bOpened ) {
			m_oCache.setMapOpened( szMapID, bOpened );
		}

		public void setMapSoftOfflineToLogin( string szMapID ) {
			m_oCache.setMapSoftOfflineToLogin( szMapID );
		}

		public long getCacheSize( string szMapID ) {
			return m_oCache.getCacheSize( szMapID );
		}

		public void deleteCache( string szMapID ) {
			// While the app is offline, the map's cache is kept and the call does nothing.
			if( m_oCache.isOffline() )
				return;
			m_oCache.deleteCache( szMapID );
		}

		public void deleteAllCache() {
			// The local search report database is closed before all cache data is deleted.
			closeLocalSearchReportDB();
			m_oCache.deleteAllCache();
		}

		/// <summary>
		/// Exceptions from the cache are logged and not passed on to the caller.
		/// </summary>
		public void GoOffline( bool bDisplayUI, AppDataCore.AppDataListener_onComplete oListener ) {
			try {
				m_oCache.GoOffline( bDisplayUI, oListener, false );
			}
			catch(Exception ex) {
				App.e( "AppData.GoOffline", ex );
			}

		}

		/// <summary>
		/// As with GoOffline, a failure is only logged.
		/// </summary>
		public void GoOnline( bool bDisplayUI, AppDataCore.AppDataListener_onComplete oListener ) {
			try {
				m_oCache.GoOnline( bDisplayUI, oListener );
			}
			catch(Exception ex) {
				App.e( "AppData.GoOnline", ex );
			}
		}

	}
}
