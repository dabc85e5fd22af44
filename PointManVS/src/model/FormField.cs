/*
 * Builds a form field description from one JSON object and offers two helpers that swap spaces and
 * underscores in names. fromJSON copies the id, label, page, rectangle, flags, option list, radio
 * option locations, subtype, action flag and decimal places into a new FormField. The type, page
 * and native rectangle go into the FormLocation that the constructor creates. The "type" string
 * picks the location type, and a later "photo" or "map" subtype overrides it. A null input gives
 * null, and so does any exception, which is logged.
 */
using System;

using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Hardware;
using Android.Media;
using Android.Widget;
using Android.Provider;

using Java.Interop;
using JavaLangFloat = Java.Lang.Float;
using JavaLangDouble = Java.Lang.Double;

using PointManVS.utils;
using PointManVS.json;
using System.Collections.Generic;



namespace PointManVS.model
{ 
	public class FormField
	{
		/// <summary>
		/// Values for m_nSubType; fromJSON sets one from the "subtype" string and leaves
		/// SUBTYPE_NONE for a string that matches none of them.
		/// </summary>
		public const int SUBTYPE_NONE		= 0;
		public const int SUBTYPE_PHONE		= 1;
		public const int SUBTYPE_DATE		= 2;
		public const int SUBTYPE_EMAIL		= 3;
		public const int SUBTYPE_POSTCODE	= 4;
		public const int SUBTYPE_NUMBER		= 5;
		public const int SUBTYPE_PHOTO		= 6;
		public const int SUBTYPE_MAP		= 7;
		public const int SUBTYPE_GPSLATLON	= 8;
		public const int SUBTYPE_SIGNATURE	= 9;

		public string 		m_szID = "";	
		public string 		m_szLabel = "";	
		/// <summary>
		/// Created by the constructor, so fromJSON can write the type, page and rectangle into it
		/// directly; radio options get their own locations in m_aRadioLocations.
		/// </summary>
		public FormLocation	m_oLocation = null;	
		public bool			m_bVisible = true;
		public int			m_nSubType = 0;
		public bool			m_bReadOnly = false;
		public bool			m_bRequired = false;
		public bool			m_bHasAction = false;
		/// <summary>
		/// Stays 0 unless the JSON holds a non-empty "decimalplaces" string.
		/// </summary>
		public int			m_nDecimalPlaces = 0;
		/// <summary>
		/// Pairs of export value and display text from the JSON "list" array, stored with put;
		/// starts empty rather than null.
		/// </summary>
		public ListHash<string>	m_oList;
		/// <summary>
		/// Stays null unless the JSON has a "radio" array; then it holds one location per option,
		/// in array order.
		/// </summary>
		public List<FormLocation>	m_aRadioLocations = null;


		public FormField()
		{
			m_oLocation = new FormLocation();
			m_oList = new ListHash<string>();
		}

		/// <summary>
		/// Replaces every space with an underscore, e.g. "Site Name" becomes "Site_Name";
		/// ToPropName turns every underscore back into a space, including underscores that were
		/// there from the start.
		/// </summary>
		public static string ToFieldName( string szPropName )
		{
			return szPropName.Replace(' ', '_');
		}

		public static string ToPropName( string szFieldName )
		{
			return szFieldName.Replace('_', ' ');
		}

		/// <summary>
		/// nPageY is the page height used to flip y values; see the rectangle step below.
		/// </summary>
		public static FormField fromJSON( JSONObject oField, float nPageY )
		{
			
			try
			{
				if( oField == null )
				{
					return null;
				}

				FormField oFormField = new FormField();
				oFormField.m_szID 			= JsonUtils.getString( oField, "id" );
				oFormField.m_szLabel 		= JsonUtils.getString( oField, "label" );
				// An empty label falls back to the id, so the field still has text to show.
				if( oFormField.m_szLabel.Length == 0 )
				{
					oFormField.m_szLabel = oFormField.m_szID;
				}
				oFormField.m_oLocation.m_nPageIndex 		= JsonUtils.getInt( oField, "page" );

				// The rect array is read as [left, y, right, y]: indexes 0 and 2 give x, and 1 and
				// 3 give the y values for top and bottom.
				JSONArray aRect = JsonUtils.getArray( oField, "rect" );
						
				oFormField.m_oLocation.m_oRectNative.Left	= (float)JsonUtils.getDouble( aRect, 0 ); 
				oFormField.m_oLocation.m_oRectNative.Right	= (float)JsonUtils.getDouble( aRect, 2 ); 
				// A positive page height flips y, e.g. nPageY 792 and rect [50, 700, 200, 680]
				// give Top 92 and Bottom 112; at zero or below the y values are copied as they
				// are.
				if( nPageY > 0 )
				{
					oFormField.m_oLocation.m_oRectNative.Top	= nPageY - (float)JsonUtils.getDouble( aRect, 1 ); 
					oFormField.m_oLocation.m_oRectNative.Bottom	= nPageY - (float)JsonUtils.getDouble( aRect, 3 ); 
				}
				else
				{
					oFormField.m_oLocation.m_oRectNative.Top	= (float)JsonUtils.getDouble( aRect, 1 ); 
					oFormField.m_oLocation.m_oRectNative.Bottom	= (float)JsonUtils.getDouble( aRect, 3 ); 
				}
				// Each flag is true only for the exact string "true"; any other string gives
				// false.
				oFormField.m_bVisible 						= "true" == JsonUtils.getString( oField, "visible" );
				oFormField.m_bReadOnly 						= "true" == JsonUtils.getString( oField, "readonly" );
				oFormField.m_bRequired 						= "true" == JsonUtils.getString( oField, "required" );

				string sz = JsonUtils.getString( oField, "type" );

				// A type string that matches none of these falls back to a text field, the same as
				// "text".
				if( "text" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_TEXTFIELD;
				}
				else if( "button" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_PUSHBUTTON;
				}
				else if( "checkbox" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_CHECKBOX;
				}
				else if( "listbox" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_LISTBOX;
				}
				else if( "combobox" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_COMBOBOX;
				}
				else if( "radiobutton" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_RADIOBUTTON;
				}
				else
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_TEXTFIELD;
				}

				// Each list entry is a two-item array [export value, display text].
				JSONArray aList 	= JsonUtils.getArray( oField, "list" );
				if( aList != null )
				{
					for( int i = 0; i < aList.Count; i++ )
					{
						JSONArray oItem 			= JsonUtils.getArray( aList, i );
						string szExport			= JsonUtils.getString( oItem, 0 );
						string szDispaly 			= JsonUtils.getString( oItem, 1 );
						oFormField.m_oList.put( szExport, szDispaly );
					}
				}


				// Radio entries are [export value, left, y, right, y]. They copy the main
				// location's type here, before the subtype step, so a "photo" or "map" subtype
				// changes only the main location's type.
				aList 	= JsonUtils.getArray( oField, "radio" );
				if( aList != null )
				{
					oFormField.m_aRadioLocations = new List<FormLocation>();

					for( int i = 0; i < aList.Count; i++ )
					{
						FormLocation oLocation 		= new FormLocation();
						JSONArray oItem 			= JsonUtils.getArray( aList, i );

						oLocation.m_nType 			= oFormField.m_oLocation.m_nType;
						oLocation.m_nPageIndex 		= oFormField.m_oLocation.m_nPageIndex;
						oLocation.m_oRectNative.Left= (float)JsonUtils.getDouble( oItem, 1 );
						// Like the main rectangle, this y flip is applied only when the page
						// height is above zero.
						oLocation.m_oRectNative.Top	= nPageY > 0 ? nPageY - (float)JsonUtils.getDouble( oItem, 2 ) : (float)JsonUtils.getDouble( oItem, 2 );
						oLocation.m_oRectNative.Right= (float)JsonUtils.getDouble( oItem, 3 );
						oLocation.m_oRectNative.Bottom= nPageY > 0 ? nPageY - (float)JsonUtils.getDouble( oItem, 4 ) : (float)JsonUtils.getDouble( oItem, 4 );
						oLocation.m_szExportValue 	= JsonUtils.getString( oItem, 0 );
						oFormField.m_aRadioLocations.Add( oLocation );
					}
				}


				sz = JsonUtils.getString( oField, "subtype" );
				oFormField.m_nSubType = FormField.SUBTYPE_NONE;

				if( "phone" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_PHONE;
				}
				else if( "email" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_EMAIL;
				}
				else if( "date" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_DATE;
				}
				else if( "postcode" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_POSTCODE;
				}
				else if( "number" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_NUMBER;
				}
				else if( "photo" == sz )
				{
					// Only the photo and map subtypes also override the location type chosen from
					// "type".
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_PHOTO;
					oFormField.m_nSubType = FormField.SUBTYPE_PHOTO;
				}
				else if( "map" == sz )
				{
					oFormField.m_oLocation.m_nType = FormLocation.TYPE_MAP;
					oFormField.m_nSubType = FormField.SUBTYPE_MAP;
				}
				else if( "gpslatlong" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_GPSLATLON;
				}
				else if( "signature" == sz )
				{
					oFormField.m_nSubType = FormField.SUBTYPE_SIGNATURE;
				}
					
				sz = JsonUtils.getString( oField, "action" );
				oFormField.m_bHasAction = "true" == sz;

				sz = JsonUtils.getString( oField, "decimalplaces" );
				// int.Parse throws on a non-numeric value, and the catch below then turns the
				// whole field into a null result.
				if( sz != null && sz.Length > 0 )
				{
					oFormField.m_nDecimalPlaces = int.Parse( sz );
				}

				return oFormField;
			}
			catch( Exception e1 )
			{
				App.e( "FormField.fromJSON", e1 );
			}
			return null;
		}
	}
}
