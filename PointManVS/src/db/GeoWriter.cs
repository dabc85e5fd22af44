/*
 * Turns edited placemarks, map files, form data and search-report rows into JSON payloads and
 * passes them to the AppData singleton for create, update and delete. For features, WriteFeature
 * builds a GeoJSON-style feature with [lon, lat] coordinates, and BuildProperties fills its
 * properties from the source schema. GetMetaData, GetFileMetaData and GetMetaAnotData add notes,
 * extra metadata, annotations and per-point pedigree properties to those properties. Each public
 * Save method checks its required arguments, logs and returns false on bad input or an exception,
 * and otherwise returns true once the AppData call has been made.
 */
using PointManVS.utils;
using PointManVS.json;
using PointManVS.model;
using System;
using System.Collections.Generic;
using static PointManVS.db.AppDataCore;
using System.IO;

namespace PointManVS.db
{
//////////////////////////////////////////////////
// GeoWriter
//////////////////////////////////////////////////
public class GeoWriter : AppDataWriter
{
	// These are special fields
	protected const String KML_NAME = "kml_name";
	/// <summary>
	/// BuildProperties treats these two names as schema keys: if the source schema contains them,
	/// the name and a generated description are written under them.
	/// </summary>
	protected const String KML_DESC = "kml_description";

	/// <summary>
	/// Save compares nType with these values by exact equality, so a combined value such as 3
	/// matches none of the three branches.
	/// </summary>
	private const int EDIT_TYPE_UPDATE = 1;
	private const int EDIT_TYPE_NEW    = 2;
	private const int EDIT_TYPE_DELETE = 4;

	/// <summary>
	/// Compared with PlaceMarkData.m_nType in WriteFeature; for GEOSHAPE, the first entry of
	/// m_aGeoTypes decides between multi-line and multi-polygon output.
	/// </summary>
	private const int GEO_TYPE_POINT    = 0;
	private const int GEO_TYPE_LINE     = 2;
	private const int GEO_TYPE_POLYGON  = 4;
	private const int GEO_TYPE_CIRCLE   = 16;
	private const int GEO_TYPE_GEOSHAPE = 32;

	/// <summary>
	/// GetMetaAnotData maps each of these to a type string; any annotation type not listed here is
	/// written as "oval".
	/// </summary>
	private const int ANNOT_TYPE_RECT       = 2;
	private const int ANNOT_TYPE_LINE       = 3;
	private const int ANNOT_TYPE_CHECK      = 4;
	private const int ANNOT_TYPE_VALVE      = 5;
	private const int ANNOT_TYPE_METER_MALE = 6;
	private const int ANNOT_TYPE_TEE        = 7;
	private const int ANNOT_TYPE_ELBOW      = 8;
	private const int ANNOT_TYPE_IMAGE      = 9;
	private const int ANNOT_TYPE_SIGNATURE  = 10;
	private const int ANNOT_TYPE_PENCIL     = 11;
	private const int ANNOT_TYPE_SIGN_IMAGE = 12;

	public GeoWriter( )
	{
	}

	/// <summary>
	/// Dispatches to SaveNew, SaveUpdate or SaveDelete and returns that method's result. Only when
	/// nType matches none of the three does execution reach the end, where the callback gets an
	/// empty JSONObject and the method returns true.
	/// </summary>
	public override bool Save( GeoSource oSource, PlaceMarkData oData, int nType, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( oSource == null || oData == null )
			{
				App.e( "GmeWriter.Save", "Invalid argument." );
				return false;
			}

			AppData oDB = AppData.get( );
			if( nType == EDIT_TYPE_NEW )
			{
				return SaveNew( oDB, oSource, oData, fnCallback );
			}
			else
			if( nType == EDIT_TYPE_UPDATE )
			{
				return SaveUpdate( oDB, oSource, oData, fnCallback );
			}
			else
			if( nType == EDIT_TYPE_DELETE )
			{
				return SaveDelete( oDB, oSource, oData, fnCallback );
			}
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.Save", oException );
			return false;
		}
		if( fnCallback != null )
		{
			fnCallback( new JSONObject( ) );
		}
		return true;
	}

	/// <summary>
	/// Only oSource and oFile are null-checked. A null szFileName makes EndsWith throw, and the
	/// catch turns that into a logged false.
	/// </summary>
	public override bool SaveNewMapFile( GeoSource oSource, String szNewID, String szFileName, String oFile, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( oSource == null || oFile == null )
			{
				App.e( "GmeWriter.SaveNewMapFile", "Invalid argument." );
				return false;
			}

			// Defaults to JPEG; extension matching ignores case.
			String szMimeType = "image/jpeg";
			// Example: "Site.JPG" gives image/jpeg, "plan.PDF" gives application/pdf, and "x.png"
			// keeps the JPEG default because no branch matches it.
			if     ( szFileName.EndsWith( ".jpeg", StringComparison.OrdinalIgnoreCase ) || szFileName.EndsWith( ".jpg", StringComparison.OrdinalIgnoreCase ) ){ szMimeType = "image/jpeg"; }
			else if( szFileName.EndsWith( ".pdf", StringComparison.OrdinalIgnoreCase ) ){ szMimeType = "application/pdf"; }
			else if( szFileName.EndsWith( ".jdf", StringComparison.OrdinalIgnoreCase ) ){ szMimeType = "text/plain"; }

			AppData oDB = AppData.get( );
			oDB.NewMapFile( oSource, szNewID, szFileName, oFile, szMimeType, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveNewMapFile", oException );
			return false;
		}
	}

	/// <summary>
	/// Only quarter turns of 90, 180 or 270 are accepted. The degrees are passed on as a string, so
	/// 90 becomes "90". oSource is not checked here.
	/// </summary>
	public override bool SaveRotateMapFile( GeoSource oSource, String oRotatedFile, String szMapFileID, int nDegrees, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapFileID == null || ( nDegrees != 90 && nDegrees != 180 && nDegrees != 270 ) )
			{
				App.e( "GmeWriter.SaveRotateMapFile", "Invalid argument." );
				return false;
			}

			AppData oDB = AppData.get( );
			oDB.RotateMapFile(oSource, oRotatedFile, szMapFileID, "" + nDegrees, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdateMapFile", oException );
			return false;
		}
	}

	public override bool SaveUpdateMapFile( GeoSource oSource, String szMapFileID, String oFile, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( oFile == null || szMapFileID == null )
			{
				App.e( "GmeWriter.SaveUpdateMapFile", "Invalid argument." );
				return false;
			}

			String szMimeType = "image/jpeg";
			// The MIME type is taken from the file name part of oFile, so the directory does not
			// affect the match.
			String szFileName = Path.GetFileName( oFile );
			if     ( szFileName.EndsWith( ".jpeg", StringComparison.OrdinalIgnoreCase ) || szFileName.EndsWith( ".jpg", StringComparison.OrdinalIgnoreCase ) ){ szMimeType = "image/jpeg"; }
			else if( szFileName.EndsWith( ".pdf", StringComparison.OrdinalIgnoreCase ) ){ szMimeType = "application/pdf"; }
			else if( szFileName.EndsWith( ".jdf", StringComparison.OrdinalIgnoreCase ) ){ szMimeType = "text/plain"; }

			AppData oDB = AppData.get( );
			oDB.UpdateMapFile( oSource, szMapFileID, szFileName, oFile, szMimeType, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdateMapFile", oException );
			return false;
		}
	}

	public override bool SaveDeleteMapFile( GeoSource oSource, String szMapFileID, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapFileID == null )
			{
				App.e( "GmeWriter.SaveDeleteMapFile", "Invalid argument." );
				return false;
			}

			AppData oDB = AppData.get( );
			oDB.DeleteMapFile( oSource, szMapFileID, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveDeleteMapFile", oException );
			return false;
		}
	}

	/// <summary>
	/// szFormPreDataID is not checked and may reach DeleteFormData as null.
	/// </summary>
	public override bool SaveDeleteFormData( String szMapID, String szMasterFormID, String szFID, String szFormPreDataID, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapID == null || szMasterFormID == null || szFID == null )
			{
				App.e( "GmeWriter.SaveDeleteFormData", "Invalid argument." );
				return false;
			}

			AppData oDB = AppData.get( );
			oDB.DeleteFormData( szMapID, szMasterFormID, szFID, szFormPreDataID, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveDeleteFormData", oException );
			return false;
		}
	}

	public override bool SaveUpdateFormData( GeoSource oSource, String szMasterFormID, String szFID, String szMapFileID, String oFile, String szFormPreDataID, String szFormStatus, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( oSource == null || oFile == null )
			{
				App.e( "GmeWriter.SaveUpdateFormData", "Invalid argument." );
				return false;
			}

			AppData oDB = AppData.get( );
			// The map ID comes from oSource, which is why oSource is required.
			oDB.UpdateFormData( oSource.m_szMapID, szMasterFormID, szFID, szMapFileID, oFile, szFormPreDataID, szFormStatus, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdateFormData", oException );
			return false;
		}
	}

	/// <summary>
	/// Sends one row as {"row":[...], "pickrow":[...]}. aPickRow must have at least as many entries
	/// as aRow; a shorter or null aPickRow makes the indexing throw, and the method returns false.
	/// </summary>
	public override bool SaveNewSearchReportRow( String szMapID, String szReportID, List< String > aRow, List< String > aPickRow, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapID == null || szReportID == null || aRow == null )
			{
				App.e( "GmeWriter.SaveNewSearchReportRow", "Invalid argument." );
				return false;
			}

			JSONObject oData = new JSONObject( );
			JSONArray  aRows  = new JSONArray();
			JSONArray  aPickRows = new JSONArray();

			oData.Put("row",     aRows );
			oData.Put("pickrow", aPickRows );

			for( int i = 0; i < aRow.Count; i++ )
			{
				aRows.Put( aRow[ i ] );
				aPickRows.Put( aPickRow[ i ] );
			}
			AppData oDB = AppData.get( );
			oDB.NewSearchReportRecord( szReportID, szMapID, oData, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveNewSearchReportRow", oException );
			return false;
		}
	}

	/// <summary>
	/// Wraps the single row in one-element lists and uses the multi-row path. The update payload
	/// therefore has nested "rows"/"pickrows" arrays, e.g.
	/// {"rows":[["a","b"]],"pickrows":[["c","d"]]}, unlike the flat "row"/"pickrow" used for a new
	/// row.
	/// </summary>
	public override bool SaveUpdateSearchReportRow( String szMapID, String szReportID, List< String > aRow, List< String > aPickRow, AppDataListener_onComplete fnCallback )
	{
		try
		{
			List< List< String > > aRows     = new List< List< String > >();
			List< List< String > > aPickRows = new List< List< String > >();

			aRows.Add( aRow );
			aPickRows.Add( aPickRow );

			return SaveUpdateSearchReportRows( szMapID, szReportID, aRows, aPickRows, fnCallback );
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdateSearchReportRow", oException );
			return false;
		}
	}

	public override bool SaveUpdateSearchReportRows( String szMapID, String szReportID, List< List< String > > aRows, List< List< String > > aPickRows, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapID == null || szReportID == null || aRows == null )
			{
				App.e( "GmeWriter.SaveUpdateSearchReportRow", "Invalid argument." );
				return false;
			}

			JSONObject oData  = new JSONObject( );
			JSONArray  aRows1 = new JSONArray();
			JSONArray  aRows2 = new JSONArray();

			oData.Put("rows", aRows1 );
			oData.Put("pickrows", aRows2 );

			// aPickRows is matched to aRows by position, both for the outer list and within each
			// row; a missing pick row or value throws and is logged as a failure.
			for( int i = 0; i < aRows.Count; i++ )
			{
				List< String > aRow = aRows[ i ];
				List< String > aPickRow = aPickRows[ i ];

				JSONArray aRow1 = new JSONArray();
				JSONArray aRow2 = new JSONArray();

				aRows1.Put( aRow1 );
				aRows2.Put( aRow2 );

				for( int j = 0; j < aRow.Count; j++ )
				{
					aRow1.Put( aRow[ j ] );
					aRow2.Put( aPickRow[ j ] );
				}
			}

			AppData oDB = AppData.get( );
			oDB.UpdateSearchReportRecord( szReportID, szMapID, oData, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdateSearchReportRow", oException );
			return false;
		}
	}

	public override bool SaveUpdateListSearchReportRow( String szMapID, String szReportID, JSONObject oJSON, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapID == null || szReportID == null || oJSON == null )
			{
				App.e( "GmeWriter.SaveUpdateListSearchReportRow", "Invalid argument." );
				return false;
			}

			AppData oDB = AppData.get( );
			oDB.UpdateSearchReportRecords( szReportID, szMapID, oJSON, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdateListSearchReportRow", oException );
			return false;
		}
	}

	/// <summary>
	/// The single row ID is sent as a one-element "row" array, the shape DeleteSearchReportRecord
	/// receives here.
	/// </summary>
	public override bool SaveDeleteSearchReportRow( String szMapID, String szReportID, String szRowID, AppDataListener_onComplete fnCallback )
	{
		try
		{
			if( szMapID == null || szReportID == null || szRowID == null )
			{
				App.e( "GmeWriter.SaveDeleteSearchReportRow", "Invalid argument." );
				return false;
			}

			JSONObject oArgs = new JSONObject( );
			JSONArray  aRows  = new JSONArray();
			oArgs.Put("row",     aRows );
			aRows.Put( szRowID );

			AppData oDB = AppData.get( );
			oDB.DeleteSearchReportRecord( szReportID, szMapID, oArgs, false, fnCallback );
			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveDeleteSearchReportRow", oException );
			return false;
		}
	}

	/// <summary>
	/// Wraps the feature as {"features":[feature]}. It returns null if WriteFeature failed, so
	/// callers must expect null.
	/// </summary>
	public override JSONObject WriteJSON( GeoSource oSource, PlaceMarkData oData )
	{
		try
		{
			JSONObject oFeature = WriteFeature( oSource, oData );

			if( oFeature == null )
			{
				return null;
			}

			JSONObject oJSON = new JSONObject( );
			JSONArray  aFeature = new JSONArray();

			oJSON.Put("features", aFeature );
			aFeature.Put(oFeature);

			return oJSON;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.WriteJSON", oException );
		}
		return null;
	}

	/// <summary>
	/// Coordinates are always written longitude first, then latitude. Lines become LineString, and
	/// polygons and circles both become a Polygon with one ring. Points are written as they are
	/// stored, with no closing point added. All other properties are filled by BuildProperties
	/// afterwards.
	/// </summary>
	public override JSONObject WriteFeature( GeoSource oSource, PlaceMarkData oData )
	{
		try
		{
			JSONObject oFeature = new JSONObject( );
			JSONObject oGeometry = new JSONObject( );
			JSONObject oProperties = new JSONObject( );

			oFeature.Put( "type", "Feature" );
			oFeature.Put( "id", oData.m_szPlaceMarkID );
			oFeature.Put( "geometry", oGeometry );
			oFeature.Put( "properties", oProperties );

			oGeometry.Put( "columnName", "geometry" );

			if( oData.m_nType == GEO_TYPE_POINT )
			{
				JSONArray aCoord = new JSONArray();

				// A point uses only the first position of the first part; an empty list throws and
				// the result is null.
				GeoPointEx oGeo = oData.m_aGeoList[ 0 ][ 0 ];

				aCoord.Put(	oGeo.getLon( ) );
				aCoord.Put(	oGeo.getLat( ) );

				oGeometry.Put( "coordinates", aCoord );
				oGeometry.Put( "type", "Point" );
			}
			else
			if( oData.m_nType == GEO_TYPE_LINE ||
				oData.m_nType == GEO_TYPE_POLYGON ||
				oData.m_nType == GEO_TYPE_CIRCLE )
			{
				JSONArray aCoord1 = new JSONArray();
				List< GeoPointEx > aGeo1 = oData.m_aGeoList[ 0 ];

				for( int i = 0; i < aGeo1.Count; i++ )
				{
					GeoPointEx oGeo = aGeo1[ i ];

					JSONArray aCoord = new JSONArray();

					aCoord.Put(	oGeo.getLon( ) );
					aCoord.Put(	oGeo.getLat( ) );

					aCoord1.Put( aCoord );
				}

				if( oData.m_nType == GEO_TYPE_LINE )
				{
					oGeometry.Put( "coordinates", aCoord1 );
					oGeometry.Put( "type", "LineString" );
				}
				else
				{
					// The point list is wrapped once more because a Polygon holds a list of rings:
					// [[[lon,lat],...]].
					JSONArray aCoord2 = new JSONArray();
					aCoord2.Put( aCoord1 );
					oGeometry.Put( "coordinates", aCoord2 );
					oGeometry.Put( "type", "Polygon" );
				}
			}
			else
			if( oData.m_nType == GEO_TYPE_GEOSHAPE )
			{
				// Only the first part's type is checked: a line type gives MultiLineString for all
				// parts, and any other type gives MultiPolygon.
				int nType = oData.m_aGeoTypes[ 0 ];

				JSONArray aCoord1 = new JSONArray();

				for( int i = 0; i < oData.m_aGeoList.Count; i++ )
				{
					JSONArray aCoord2 = new JSONArray();

					List< GeoPointEx > aGeo2 = oData.m_aGeoList[ i ];

					aCoord1.Put( aCoord2 );

					for( int j = 0; j < aGeo2.Count; j++ )
					{
						JSONArray aCoord3 = new JSONArray();

						GeoPointEx oGeo = aGeo2[ j ];

						aCoord3.Put( oGeo.getLon( ) );
						aCoord3.Put( oGeo.getLat( ) );

						aCoord2.Put( aCoord3 );
					}
				}

				if( nType == GEO_TYPE_LINE )
				{
					oGeometry.Put( "coordinates", aCoord1 );
					oGeometry.Put( "type", "MultiLineString" );
				}
				else
				{
					// Each part becomes its own polygon inside the MultiPolygon, with the part as
					// its only ring: [[ring1], [ring2], ...].
					JSONArray aCoord2 = new JSONArray();
					for( int i = 0; i < aCoord1.Length( ); i++ )
					{
						JSONArray aPolygon = new JSONArray();
						aPolygon.Put( aCoord1.GetJSONArray( i ) );
						aCoord2.Put( aPolygon );
					}
					oGeometry.Put( "coordinates", aCoord2 );
					oGeometry.Put( "type", "MultiPolygon" );
				}
			}

			BuildProperties( oSource, oProperties, oData );

			return oFeature;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.WriteFeature", oException );
		}
		return null;
	}

	/// <summary>
	/// If WriteJSON returns null, the ToString call throws, so the method returns false without
	/// calling NewTableFeature.
	/// </summary>
	protected bool SaveNew( AppData oDB, GeoSource oSource, PlaceMarkData oData, AppDataListener_onComplete fnCallback )
	{
		try
		{
			JSONObject oDataSQLite = WriteJSON( oSource, oData );
			App.e("NEW JSON", oDataSQLite.ToString());

			JSONObject oResult = oDB.NewTableFeature( oSource, oData.m_szPlaceMarkID, oDataSQLite, false, fnCallback );

			// With a callback, the result is reported through the callback and true is returned;
			// without one, success means NewTableFeature returned a non-null object.
			return fnCallback != null ? true : oResult != null;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveNew", oException );
			return false;
		}
	}

	protected bool SaveUpdate( AppData oDB, GeoSource oSource, PlaceMarkData oData, AppDataListener_onComplete fnCallback )
	{
		try
		{
			JSONObject oDataSQLite = WriteJSON( oSource, oData );

			oDB.UpdateTableFeature( oSource, oData.m_szPlaceMarkID, oDataSQLite, false, fnCallback );

			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveUpdate", oException );
			return false;
		}
	}

	/// <summary>
	/// With no AWS properties, everything is written straight into oMasterProp. With AWS
	/// properties, the schema fields go into a child object oProp, the AWS properties go into the
	/// master, and at the end the child is stored in the master as a JSON string under "metadata".
	/// The schema decides the layout: a description field, an open schema, or a fixed
	/// key-to-property map.
	/// </summary>
	protected void BuildProperties( GeoSource oGeoSource, JSONObject oMasterProp, PlaceMarkData oData )
	{
		JSONObject oProp = oMasterProp;

		if( oData.m_oAwsProp != null )
		{
			oProp = new JSONObject( ); // This is a child
		}

		if( oGeoSource.m_oSchema.containsKey( KML_NAME ) )
		{
			oProp.Put( KML_NAME, oData.m_szName );
		}

		// When the schema has a description field, the method returns here. The open-schema,
		// fixed-schema and AWS steps below do not run, and all metadata travels inside the
		// description text.
		if( oGeoSource.m_oSchema.containsKey( KML_DESC ) )
		{
			oProp.Put( KML_DESC, GetDescription( oData ) );
			return;
		}
		else
		if( oGeoSource.m_bOpenSchema )
		{
			// An open schema copies each placemark property under the name from
			// PlaceMarkData.ToFieldName. Style and metadata are added only when m_bOpenSchemaData
			// is set, and style is left out when AppData reports AWS.
			for( int i = 0; i < oData.m_oProp.size( ); i++ )
			{
				String szKey   = oData.m_oProp.getKey( i );
				String szValue = oData.m_oProp.get( szKey );

				String szFieldName = PlaceMarkData.ToFieldName( szKey );

				oProp.Put( szFieldName, szValue );
			}

			if( oGeoSource.m_bOpenSchemaData )
			{
				String szValue = GetMetaData( oData, false ).ToString( );

				if ( !AppData.get().isAWS()) {
				   oProp.Put( PlaceMarkData.ToFieldName( "Style" ), oData.m_szStyle );
				}

				oProp.Put( PlaceMarkData.ToFieldName( "Meta Data" ), szValue );
			}
		}
		else
		{
			// A fixed schema maps each field key to a property name. The names "Style" and "Meta
			// Data" are filled from the placemark's style and its generated metadata, without
			// style in it; all other names copy the matching property value.
			for( int i = 0; i < oGeoSource.m_oSchema.size( ); i++ )
			{
				String szKey      = oGeoSource.m_oSchema.getKey( i );
				String szPropName = oGeoSource.m_oSchema.get( szKey );
				String szValue    = oData.m_oProp.get( szPropName );

				if( "Style".Equals( szPropName ) )
				{
					oProp.Put( szKey, oData.m_szStyle );
				}
				else
				if( "Meta Data".Equals( szPropName ) )
				{
					szValue = GetMetaData( oData, false ).ToString( );

					oProp.Put( szKey, szValue );
				}
				else
				{
					oProp.Put( szKey, szValue );
				}
			}
		}

		// AWS properties are written directly into the master object, but the file list goes into
		// the child oProp, so it ends up inside the "metadata" string.
		if( oData.m_oAwsProp != null )
		{
			for( int i = 0; i < oData.m_oAwsProp.size( ); i++ )
			{
				String szKey   = oData.m_oAwsProp.getKey( i );
				String szValue = oData.m_oAwsProp.get( szKey );

				String szFieldName = PlaceMarkData.ToFieldName( szKey );

				oMasterProp.Put( szFieldName, szValue );
			}

			if( oData.m_oFileList != null && oData.m_oFileList.size( ) > 0 )
			{
				JSONArray aFiles = new JSONArray( );

				for( int i = 0; i < oData.m_oFileList.size( ); i++ )
				{
					PlaceMarkFile oFile = oData.m_oFileList.get( i );

					JSONObject oFileProp = new JSONObject( );
					oFileProp.Put( PlaceMarkData.ToFieldName( "File ID" ), oFile.m_szFileID );
					oFileProp.Put( PlaceMarkData.ToFieldName( "File" ), oFile.m_szFileName );
					oFileProp.Put( PlaceMarkData.ToFieldName( "File Type" ), oFile.m_szFileType );

					if (oFile.m_szMasterFormID != null && oFile.m_szMasterFormID.Length > 0) {
						oFileProp.Put( PlaceMarkData.ToFieldName( "MasterFormID" ), oFile.m_szMasterFormID );
					}

					if (oFile.m_szHtmlFormID != null && oFile.m_szHtmlFormID.Length > 0) {
						oFileProp.Put( PlaceMarkData.ToFieldName( "HtmlFormID" ), oFile.m_szHtmlFormID );
					}

					JSONObject oFileMeta = new JSONObject( );
					// File-level note, extra metadata and annotations are attached only when at
					// least one of them exists for that file.
					if( GetFileMetaData( i, oFileMeta, oData ) )
					{
						oFileProp.Put( PlaceMarkData.ToFieldName( "File Meta" ), oFileMeta );
					}

					aFiles.Put(oFileProp);
				}

				oProp.Put( PlaceMarkData.ToFieldName( "File List" ), aFiles );
			}

			if( oData.m_oAwsAttr != null )
			{
				JSONArray aAttrs = new JSONArray( );

				for( int i = 0; i < oData.m_oAwsAttr.size( ); i++ )
				{
					String szKey   = oData.m_oAwsAttr.getKey( i );

					String szFieldName = PlaceMarkData.ToFieldName( szKey );

					PlaceMarkDataAttr oAttr = oData.m_oAwsAttr.get( szKey );

					JSONObject oAttrProp = new JSONObject( );
					oAttrProp.Put( "attributeId", szFieldName );
					oAttrProp.Put( "attributeType", oAttr.m_szType );
					oAttrProp.Put( "attributeValue", oAttr.m_szValue );

					aAttrs.Put(oAttrProp);
				}

				// Attributes are stored as a JSON string, not a nested array. Each entry keeps the
				// converted field name and the attribute's type and value.
				oMasterProp.Put( "attributes", aAttrs.ToString() );
			}

			oMasterProp.Put( "metadata", oProp.ToString() );
		}
	}

	protected bool SaveDelete( AppData oDB, GeoSource oSource, PlaceMarkData oData, AppDataListener_onComplete fnCallback )
	{
		try
		{
			// Sends {"featureIds":[id]} with the placemark ID given separately as well.
			JSONObject oDataSQLite = new JSONObject( );
			JSONArray  aIDs  = new JSONArray();

			oDataSQLite.Put("featureIds", aIDs );
			aIDs.Put( oData.m_szPlaceMarkID );

			oDB.DeleteTableFeature( oSource, oData.m_szPlaceMarkID, oDataSQLite, false, fnCallback );

			return true;
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.SaveDelete", oException );
			return false;
		}
	}

	/// <summary>
	/// Returns a JSON object with optional "style", the circle center as [lon, lat],
	/// placemark-level note, extra metadata and annotations, and "pedigrees". Errors are logged,
	/// and whatever was already filled is returned.
	/// </summary>
	public override JSONObject GetMetaData( PlaceMarkData oData, bool bIncludeStyle )
	{
		JSONObject oJSON = new JSONObject( );

		try
		{
			if( bIncludeStyle )
			{
				oJSON.Put( "style", oData.m_szStyle );
			}

			if( oData.m_oCircleCenter != null )
            {
				JSONArray aLonLat = new JSONArray( );

				aLonLat.Put( oData.m_oCircleCenter.getLon( ) );
				aLonLat.Put( oData.m_oCircleCenter.getLat( ) );

	            oJSON.Put( "center", aLonLat );
            }

			// An index of -1 selects the placemark itself rather than one of its files; the
			// returned flag is not needed here.
			GetFileMetaData( -1, oJSON, oData );

			bool bProp = false;
			JSONArray aPedigree = new JSONArray();
			// Pedigrees are read only from the first part. Each pedigree point with a properties
			// list adds {"index":"i","prop":[[key,value],...]}, with the index as a string. For
			// example, point 2 with one pair gives {"index":"2","prop":[["k","v"]]}.
			List< GeoPointEx > aGeoList = oData.m_aGeoList[ 0 ];

			for( int i = 0; i < aGeoList.Count; i++ )
			{
				GeoPointEx oGeo = aGeoList[ i ];

				if( oGeo is GeoPointPedigree )
				{
					GeoPointPedigree oPrev = (GeoPointPedigree)oGeo;

					if( oPrev.m_oProperties != null )
					{
						JSONArray aProp = new JSONArray( );
						JSONObject oPoint = new JSONObject( );

						oPoint.Put( "index", "" + i );
						oPoint.Put( "prop", aProp );
						aPedigree.Put( oPoint );

						for( int j = 0; j < oPrev.m_oProperties.size(); j++)
						{
							bProp = true;

							String pKey = oPrev.m_oProperties.getKey( j );
							String pVal = oPrev.m_oProperties.get( pKey );

							JSONArray aPair = new JSONArray();

							aPair.Put(pKey);
							aPair.Put(pVal);

							aProp.Put(aPair);
						}
					}
				}
			}

			// The array is written only if at least one key/value pair was found, so points whose
			// property lists are all empty add nothing.
			if( bProp )
			{
				oJSON.Put( "pedigrees", aPedigree );
			}
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.GetDescriptionMeta", oException );
		}

		return oJSON;
	}

	/// <summary>
	/// Writes note, extra metadata and annotations for the placemark when nFileIndex is negative,
	/// or for that file otherwise. Extra metadata keys are written at the top level of oJSON.
	/// Returns true if any of the three was written.
	/// </summary>
	public override bool GetFileMetaData( int nFileIndex, JSONObject oJSON, PlaceMarkData oData )
	{
		bool bFound = false;

		try
		{
			String szNote;
			ListHash< String > oMetaExtra;
			List< Annotation > oAnnList;

			if(nFileIndex < 0 )
			{
				szNote     = oData.m_szNote;
				oMetaExtra = oData.m_oMetaExtra;
				oAnnList   = oData.m_oAnnList;
			}
			else
			{
				PlaceMarkFile oFile = oData.m_oFileList.get( nFileIndex );

				szNote     = oFile.m_szNote;
				oMetaExtra = oFile.m_oMetaExtra;
				oAnnList   = oFile.m_oAnnList;
			}

			if (szNote != null && szNote.Length > 0)
			{
				oJSON.Put( "note", szNote );
				bFound = true;
			}

			if ( oMetaExtra != null)
			{
				for (int i = 0; i < oMetaExtra.size(); i++) {
					oJSON.Put(oMetaExtra.getKey(i), oMetaExtra.get(i));
					bFound = true;
				}
			}

			// GetMetaAnotData returns null for a null or empty list, so "annots" is added only
			// when annotations exist; line points are not included here.
			JSONArray oAnnoList = GetMetaAnotData( oAnnList, false );

			if( oAnnoList != null )
			{
				oJSON.Put( "annots", oAnnoList );
				bFound = true;
			}
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.GetFileMetaData", oException );
		}

		return bFound;
	}

	/// <summary>
	/// Builds one JSON object per annotation, with numbers stored as strings and the native
	/// rectangle as x1/y1/x2/y2. It returns null for a null or empty list, and also when any
	/// exception occurs, in which case no partial array is returned.
	/// </summary>
	public static JSONArray GetMetaAnotData( List< Annotation > oAnnList, bool bLines)
	{
		try
		{
			if( oAnnList != null && oAnnList.Count > 0 )
			{
				JSONArray aArray = new JSONArray( );

				for( int i = 0; i < oAnnList.Count; i++ )
				{
					Annotation oAnn = oAnnList[ i ];

					JSONObject oJSON = new JSONObject( );

					String szType = "oval";
					if( oAnn.m_nType == ANNOT_TYPE_RECT ){ szType = "rect"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_LINE ){ szType = "line"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_CHECK ){ szType = "check"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_VALVE ){ szType = "circ_valve"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_METER_MALE ){ szType = "circ_meter"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_TEE ){ szType = "circ_tee"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_ELBOW ){ szType = "circ_elbow"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_IMAGE ){ szType = "image"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_SIGNATURE ){ szType = "signature"; }
					else
					if( oAnn.m_nType == ANNOT_TYPE_PENCIL ){ szType = "pencil"; }
					else
					if(oAnn.m_nType == ANNOT_TYPE_SIGN_IMAGE) {
					   szType = "sign_image";
					}

					String szColor = Annotation.ToHtmlColor( oAnn.m_nColor );

					oJSON.Put( "id", oAnn.m_szID );
					oJSON.Put( "type", szType );
					oJSON.Put( "color", szColor );
					oJSON.Put( "alpha", "" + oAnn.m_nAlpha );
					oJSON.Put( "line_width", "" + oAnn.m_nLineWidth );
					oJSON.Put( "p", "" + oAnn.m_nPageIndex );
					oJSON.Put( "x1", "" + oAnn.m_oRectNative.Left );
					oJSON.Put( "y1", "" + oAnn.m_oRectNative.Top );
					oJSON.Put( "x2", "" + oAnn.m_oRectNative.Right );
					oJSON.Put( "y2", "" + oAnn.m_oRectNative.Bottom );

					if( bLines && oAnn.m_ppLines != null )
					{
						JSONArray aLines = new JSONArray();
						oJSON.Put( "lines", aLines );

						// Each line is a flat float array read in pairs, e.g. [1,2,3,4] becomes
						// [[1,2],[3,4]]. The loop's own k++ together with the extra k++ step two
						// values at a time, so an odd length throws and the whole result becomes
						// null.
						for( int j = 0; j < oAnn.m_ppLines.Length; j++ )
						{
							float[] fArray = oAnn.m_ppLines[ j ];
							JSONArray aPoints = new JSONArray();

							aLines.Put(aPoints);

							for( int k = 0; k < fArray.Length; k++)
							{
								JSONArray aPoint = new JSONArray();
									
								aPoints.Put( aPoint );

								aPoint.Put( fArray[ k ] ); k++;
								aPoint.Put( fArray[ k ] );
							}
						}
					}

					aArray.Put( oJSON );
				}

				return aArray;
			}
		}
		catch( Exception oException )
		{
			App.e( "GmeWriter.GetMetaAnotData", oException );
		}

		return null;
	}


	/// <summary>
	/// Builds a description made of the full metadata, with style, inside an HTML comment marked by
	/// "[[" and "]]", followed by one div per property. For example, a property Depth=3 adds
	/// "&lt;div&gt;Depth: 3&lt;/div&gt;".
	/// </summary>
	protected String GetDescription( PlaceMarkData oData )
	{
		String szDescript = "";

		JSONObject oJSON = GetMetaData( oData, true );

		szDescript += "<!-- [[";
		szDescript += oJSON.ToString( );
		szDescript += "]] -->";

		for( int i = 0; i < oData.m_oProp.size( ); i++ )
		{
			String szKey   = oData.m_oProp.getKey( i );
			String szValue = oData.m_oProp.get( szKey );

			szDescript += "<div>" + szKey + ": " + szValue + "</div>";
		}

		return szDescript;
	}

}; // class GeoWriter

} // namespace
