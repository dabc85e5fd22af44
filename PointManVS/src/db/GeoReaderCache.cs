/*
 * Reads cached data back from local files and the GeoCacheDB: JSON records, layer features, saved
 * AppDataRequest objects and transaction logs. ReadRequest and ReadTxLog both parse their files
 * through ReadRecord. Except ReadRecord, each reader catches exceptions and logs them with App.e.
 * On failure the feature readers and ReadRequest return null, and ReadTxLog simply returns.
 */
using Android.Content;
using System;
using System.IO;
using PointManVS.utils;
using PointManVS.json;
using PointManVS.model;
using static PointManVS.db.AppDataCore;
using Android.Database.Sqlite;
using HtmlAgilityPack;
using Mono.Data.Sqlite;
using System.Text;

namespace PointManVS.db
{
//////////////////////////////////////////////////
// GeoReaderCache
//////////////////////////////////////////////////
public class GeoReaderCache
{
	public GeoReaderCache( )
	{
	}

	public JSONObject ReadRecord( string oFile, AppDataRequest oDataRequest )
	{
		return JsonUtils.ParseFile( oFile, oDataRequest );
	}

	/// <summary>
	/// Passes the layer, directory, paging and bounding-box arguments unchanged to the cache
	/// database; an exception becomes a null result.
	/// </summary>
	public JSONObject ReadFeatures( GeoCacheDB oGeoCacheDB, string szLayerID, String oDir, int? nStartIndex, int? nCount, GeoBBox oBBox, AppDataRequest oDataRequest )
	{
		JSONObject oJSON = null;

		try
		{
			oJSON = oGeoCacheDB.ReadFeatures(  szLayerID, oDir, nStartIndex, nCount, oBBox, oDataRequest );
		}
		catch( Exception oException )
		{
			App.e( "GmeReaderCache.ReadFeatures", oException );
		}

		return oJSON;
	}

	public JSONObject ReadFeature( GeoCacheDB oGeoCacheDB, String szLayerID, String oDir, String szFID, AppDataRequest oDataRequest )
	{
		JSONObject oJSON = null;

		try
		{
			oJSON = oGeoCacheDB.ReadFeature(  szLayerID, oDir, szFID, oDataRequest );
		}
		catch( Exception oException )
		{
			App.e( "GmeReaderCache.ReadFeature", oException );
		}

		return oJSON;
	}

	/// <summary>
	/// Builds a request from a file holding "object", "action", "args" and "datatype", and copies
	/// each arg into m_oArgs as a string. If datatype is "json", oDataFile is parsed into m_oData;
	/// if it is "file", the path itself is stored; any other value leaves m_oData as constructed.
	/// oDataRequest is assigned only after every step succeeds, so a failure returns null and never
	/// a partly filled request.
	/// </summary>
	public AppDataRequest ReadRequest( String oFile, String oDataFile )
	{
		AppDataRequest oDataRequest = null;

		try
		{
			AppDataRequest oRequest = new AppDataRequest();

			JSONObject oJSON = ReadRecord( oFile, null );

			oRequest.m_nObject = JsonUtils.getInt( oJSON, "object" );
			oRequest.m_nAction = JsonUtils.getInt( oJSON, "action" );

			JSONObject oArgs = JsonUtils.getChild( oJSON, "args" );

			String szDataType = JsonUtils.getString( oJSON, "datatype" );
			String szKey;
			String szValue;

			JSONArray aKeys = oArgs.Names( );
			if( aKeys != null )
			{
				for( int i = 0; i < aKeys.Length( ); i++ )
				{
					szKey = aKeys.GetString( i );
					szValue = JsonUtils.getString( oArgs, szKey );

					oRequest.m_oArgs.put( szKey, szValue );
				}
			}

			if( szDataType.CompareTo( "json") == 0 )
			{
				oRequest.m_oData = ReadRecord( oDataFile, null );
			}
			else
			if( szDataType.CompareTo( "file" ) == 0 )
			{
				oRequest.m_oData = oDataFile;
			}

			oDataRequest = oRequest;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriterCache.WriteRequest", oException );
		}

		return oDataRequest;
	}

	/// <summary>
	/// A missing file returns at once and keeps the current entries. oTxLog is cleared only after
	/// the file is parsed and its "log" array is fetched, so an exception before that point also
	/// leaves the log unchanged.
	/// </summary>
	public void ReadTxLog( String oFile, TransactionLog oTxLog )
	{
		try
		{
			if( !File.Exists( oFile ) )
			{
				return;
			}

			JSONObject oJSON = ReadRecord( oFile, null );

			JSONArray aLog = JsonUtils.getArray( oJSON, "log" );

			oTxLog.clear( );

			for( int i = 0; i < aLog.Length( ); i++ )
			{
				oTxLog.add( aLog.GetString( i ) );
			}
		}
		catch( Exception oException )
		{
			App.e( "GmeWriterCache.ReadTxLog", oException );
		}
	}

} // class GeoReaderCache


} // namespace
