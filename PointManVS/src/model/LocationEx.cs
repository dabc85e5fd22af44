/*
 * Holds one position fix: GPS, map and site coordinates, accuracies, DOP values, satellite count,
 * fix type and differential data. Most numeric fields start at a sentinel, double.MaxValue for
 * doubles and -1 for the int and long fields. The has methods compare against these sentinels, so
 * a value counts as present only once a setter or a direct field write replaces it. Name strings
 * use null as unset. getFixType, getDiffAge and getDiffStationID turn stored values into display
 * text and return "" when the value is unset.
 */
using Android.OS;
using Android.Runtime;
using Android.Content;
using Android.Locations;

namespace PointManVS.model
{ 
	public class LocationEx
	{
		/// <summary>
		/// Values for m_nDatum; that field has no initializer, so a new object reads as
		/// DATUM_WGS84_G1674 (0).
		/// </summary>
		public const int DATUM_WGS84_G1674 		= 0;
		public const int DATUM_ITRF_2008 		= 1;

		/// <summary>
		/// Codes stored in m_nFixType and turned into labels by getFixType; there is no code 3.
		/// </summary>
		public const int FIX_NONE 				= 0; 
		public const int FIX_GPS 				= 1; 
		public const int FIX_GPS_DIFF 			= 2;
		public const int FIX_GPS_RTK 			= 4;
		public const int FIX_GPS_RTK_FLOAT 		= 5;
		public const int FIX_RTX 				= 6;
		public const int FIX_RTX_CODE 			= 7;
		public const int FIX_SBAS			 	= 8;
		public const int FIX_ALMANAC			= 9;
		public const int FIX_XFILL				= 10;
		public const int FIX_HDRTK				= 11;
		public const int FIX_XFILL_RTX			= 12;

		/// <summary>
		/// Sentinels meaning "no value". They are static fields read when each object is created,
		/// and the has methods and getFixType compare against them.
		/// </summary>
		public static int NO_VALUE_INT 			= -1;
		public static double NO_VALUE_DOUBLE 	= double.MaxValue;

		public double m_dAccuracy				= NO_VALUE_DOUBLE;
		public double m_dGpsAltitude			= NO_VALUE_DOUBLE;
		public double m_dGpsElpsAltitude		= NO_VALUE_DOUBLE;
		public double m_dGpsLatitude			= NO_VALUE_DOUBLE;
		public double m_dGpsLongitude			= NO_VALUE_DOUBLE;
		public double m_dMapAltitude			= NO_VALUE_DOUBLE;
		public double m_dMapElpsAltitude		= NO_VALUE_DOUBLE;
		public double m_dMapLatitude			= NO_VALUE_DOUBLE;
		public double m_dMapLongitude			= NO_VALUE_DOUBLE;
		public double m_dSiteAltitude			= NO_VALUE_DOUBLE;
		public double m_dSiteElpsAltitude		= NO_VALUE_DOUBLE;
		public double m_dSiteNorthing			= NO_VALUE_DOUBLE;
		public double m_dSiteEasting			= NO_VALUE_DOUBLE;
		/// <summary>
		/// -1 marks an unset time; getTime returns it as stored.
		/// </summary>
		public long m_nTime 					= NO_VALUE_INT;
		public string m_szProvider 				= "";
		public double m_dPDOP 					= NO_VALUE_DOUBLE;
		public double m_dHDOP 					= NO_VALUE_DOUBLE;
		public double m_dVDOP 					= NO_VALUE_DOUBLE;
		public int m_nSatalites					= NO_VALUE_INT;
		public int m_nFixType 					= NO_VALUE_INT;
		public double m_dDiffAge 				= NO_VALUE_DOUBLE;
		/// <summary>
		/// Null means no station; getDiffStationID shows it as "".
		/// </summary>
		public string m_szDiffStationID;
		public double m_dGeoidalUndulation		= NO_VALUE_DOUBLE;
		public double m_dVertAccuracy     		= NO_VALUE_DOUBLE;

		/// <summary>
		/// Null means unset for these names, as checked by hasEpsg, hasSite and hasGeoid; an empty
		/// string counts as set.
		/// </summary>
		public string m_szEpsgName;
		public string m_szSiteName;
		public string m_szGeoidName;
		public int m_nDatum;
		public string m_szDiffSource;

		/// <summary>
		/// Sets only the provider; every other field keeps its initial sentinel, null or default
		/// value.
		/// </summary>
		public LocationEx( string szProvider )
		{
			this.m_szProvider = szProvider;
		} 

		public  double getAccuracy()
		{
			return m_dAccuracy;
		}

		public  double getGpsAltitude()
		{
			return m_dGpsAltitude;
		}

		public  double getGpsElpsAltitude()
		{
			return m_dGpsElpsAltitude;
		}

		public  double getGpsLatitude()
		{
			return m_dGpsLatitude;
		}

		public  double getGpsLongitude()
		{
			return m_dGpsLongitude;
		}

		public  double getMapAltitude()
		{
			return m_dMapAltitude;
		}

		public  double getMapElpsAltitude()
		{
			return m_dMapElpsAltitude;
		}

		public  double getMapLatitude()
		{
			return m_dMapLatitude;
		}

		public  double getMapLongitude()
		{
			return m_dMapLongitude;
		}

		public  double getSiteAltitude()
		{
			return m_dSiteAltitude;
		}

		public  double getSiteElpsAltitude()
		{
			return m_dSiteElpsAltitude;
		}

		public  double getSiteNorthing()
		{
			return m_dSiteNorthing;
		}

		public  double getSiteEasting()
		{
			return m_dSiteEasting;
		}


		public  string getProvider()
		{	
			return m_szProvider;
		}

		public  long getTime()
		{
			return m_nTime;
		}

		/// <summary>
		/// Gets the vertical accuracy of this object, in meters.
		/// </summary>
		public double getVerticalAccuracyMeters()
		{
			return m_dVertAccuracy;
		}


		/// <summary>
		/// Always returns null; no extras are stored.
		/// </summary>
		public  object getExtras()
		{
			return null;
		}

		/// <summary>
		/// Exact comparison with the sentinel, so storing double.MaxValue through a setter marks
		/// the value as absent again.
		/// </summary>
		public  bool hasAccuracy()
		{
			return m_dAccuracy != NO_VALUE_DOUBLE;
		}

		public  bool hasGpsAltitude()
		{
			return m_dGpsAltitude != NO_VALUE_DOUBLE;
		}

		public  bool hasGpsElpsAltitude()
		{
			return m_dGpsElpsAltitude != NO_VALUE_DOUBLE;
		}

		public  bool hasMapAltitude()
		{
			return m_dMapAltitude != NO_VALUE_DOUBLE;
		}

		public  bool hasMapElpsAltitude()
		{
			return m_dMapElpsAltitude != NO_VALUE_DOUBLE;
		}

		public  bool hasVerticalAccuracy()
		{
			return m_dVertAccuracy != NO_VALUE_DOUBLE;
		}

		public  bool hasSiteAltitude()
		{
			return m_dSiteAltitude != NO_VALUE_DOUBLE;
		}

		public  bool hasSiteElpsAltitude()
		{
			return m_dSiteElpsAltitude != NO_VALUE_DOUBLE;
		}

		public  bool hasEpsg()
		{
			return m_szEpsgName != null;
		}

		public  bool hasGeoid()
		{
			return m_szGeoidName != null;
		}

		public  bool hasSite()
		{
			return m_szSiteName != null;
		}


		/// <summary>
		/// The setters store the value as given, with no range check.
		/// </summary>
		public  void setAccuracy( double dAccuracy )
		{
			m_dAccuracy = dAccuracy;
		}

		public void setGpsAltitude( double dAltitude)
		{
			m_dGpsAltitude = dAltitude;
		}

		public void setGpsElpsAltitude( double dElpsAlt)
		{
			m_dGpsElpsAltitude = dElpsAlt;
		}

		public void setGpsLatitude( double dLatitude )
		{
			m_dGpsLatitude = dLatitude;
		}

		public void setGpsLongitude( double dLongitude )
		{
			m_dGpsLongitude = dLongitude;
		}

		public void setMapAltitude( double dAltitude)
		{
			m_dMapAltitude = dAltitude;
		}

		public void setMapElpsAltitude( double dElpsAlt)
		{
			m_dMapElpsAltitude = dElpsAlt;
		}

		public void setMapLatitude( double dLatitude )
		{
			m_dMapLatitude = dLatitude;
		}

		public void setMapLongitude( double dLongitude )
		{
			m_dMapLongitude = dLongitude;
		}

		public void setSiteAltitude( double dAltitude)
		{
			m_dSiteAltitude = dAltitude;
		}

		public void setSiteElpsAltitude( double dElpsAlt)
		{
			m_dSiteElpsAltitude = dElpsAlt;
		}

		public void setSiteNorthing( double dNorthing )
		{
			m_dSiteNorthing = dNorthing;
		}

		public void setSiteEasting( double dEasting )
		{
			m_dSiteEasting = dEasting;
		}

		public void setTime( long nTime )
		{
			m_nTime = nTime;
		}

		/// <summary>
		/// -1 (unset) gives "", each known code gives its label, and any other value, e.g. 3, gives
		/// "Unknown".
		/// </summary>
		public string getFixType()
		{
			if( m_nFixType == NO_VALUE_INT )
			{
				return "";
			}
			else if( m_nFixType == FIX_NONE )
			{
				return "None";
			}
			else if( m_nFixType == FIX_GPS )
			{
				return "GPS";
			}
			else if( m_nFixType == FIX_GPS_DIFF )
			{
				return "DGPS";
			}
			else if( m_nFixType == FIX_GPS_RTK )
			{
				return "RTK";
			}
			else if( m_nFixType == FIX_GPS_RTK_FLOAT )
			{
				return "RTK Float";
			}
			else if( m_nFixType == FIX_RTX )
			{
				return "RTX";
			}
			else if( m_nFixType == FIX_RTX_CODE )
			{
				return "RTX Code";
			}
			else if( m_nFixType == FIX_SBAS )
			{
				return "SBAS";
			}
			else if( m_nFixType == FIX_ALMANAC )
			{
				return "Almanac";
			}
			else if( m_nFixType == FIX_XFILL )
			{
				return "xFill";
			}
			else if( m_nFixType == FIX_HDRTK )
			{
				return "HD RTK";
			}
			else if( m_nFixType == FIX_XFILL_RTX )
			{
				return "xFill RTX";
			}
			else
			{
				return "Unknown";
			}
		}

		public string getDiffAge()
		{
			// A zero, negative or unset age is shown as empty. An unset age is double.MaxValue,
			// which is positive, so it is checked separately.
			if( m_dDiffAge <= 0 || m_dDiffAge == NO_VALUE_DOUBLE )
			{
				return "";
			}
			// The concatenation formats with the current culture, so 1.5 may show as "1,5" on some
			// locales.
			return m_dDiffAge+"";
		}

		public string getDiffStationID()
		{
			if( m_szDiffStationID == null )
			{
				return "";
			}
			return m_szDiffStationID;
		}


	}
}
