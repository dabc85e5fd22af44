/*
 * Adapts Android's location service to this sensor's positioning and satellite events. Connect
 * must run first: it stores the context, fetches the LocationManager on the main looper, and
 * throws if the GPS provider is disabled. The start and stop methods set two flags and post
 * listener changes to the main looper, where location updates are requested while either flag is
 * set and removed only once both are clear. Fixes arrive in OnLocationChanged, which turns the
 * location and its extras bundle into observations and can also publish satellites from extras.
 * GPS status callbacks publish satellites read from the location manager instead.
 */
using Android.Content;
using Android.Locations;
using Android.OS;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;

namespace Brimeto.Ssi.Driver.AndroidInternal.Gps.Driver.Android
{
	[SuppressMessage( "ReSharper", "InconsistentNaming" )]
	public sealed class SensorImplementation : Java.Lang.Object, ILocationListener, GpsStatus.IListener
	{
		#region Constants

		private const string gps = LocationManager.GpsProvider;

		#endregion

		#region State & fields

		private Context context;

		private LocationManager lm;

		/// <summary>
		/// Read on the main looper through needServices, so it must be set before the matching
		/// action is posted.
		/// </summary>
		private bool positioning;

		private bool satelliteStreaming;

		#endregion

		#region Helper methods

		/// <summary>
		/// True while either stream is wanted; the one location-update registration serves both, so
		/// it stays until both flags are cleared.
		/// </summary>
		private bool needServices
		{
			get { return positioning || satelliteStreaming; }
		}

		/// <summary>
		/// Rejects null, then runs the lookup, which needs the stored context.
		/// </summary>
		public void Connect( Context context )
		{
			if ( context == null )
			{
				throw new ArgumentNullException( nameof( context ) );
			}

			this.context = context;

			Connect();
		}

		/// <summary>
		/// Clears both flags, so the second posted stop removes location updates. The removals run
		/// later on the main looper, after context is already null.
		/// </summary>
		public void Disconnect()
		{
			var ctx = context;

			if ( ctx != null )
			{
				StopSatelliteStreaming();
				StopPositioning();
			}

			context = null;
		}

		private void Connect()
		{
			// Signals, across threads, that the lookup has assigned lm.
			var evt = new ManualResetEvent( initialState: false );

			try
			{
				Action lookup = () =>
				{
					lm = (LocationManager) context.GetSystemService( Context.LocationService );

					try
					{
						// If WaitOne timed out, the finally block has already disposed the event
						// before a late lookup runs; the catch keeps that late Set from throwing
						// on the main thread.
						evt.Set();
					}
					catch ( ObjectDisposedException )
					{
					}
				};

				// On the main thread the lookup runs inline, because posting it and then blocking
				// in WaitOne would stop the looper from ever running it.
				if ( context.MainLooper.Equals( Looper.MyLooper() ) )
				{
					lookup();
				}
				else
				{
					RunInHandlerThread( lookup );
				}

				// Waits at most 5000 ms for the lookup.
				if ( !evt.WaitOne( 5000 ) )
				{
					throw new OperationTimeoutException( "Failed to retrieve the location service!" );
				}

				if ( !lm.IsProviderEnabled( gps ) )
				{
					throw new OperationNotSupportedException( "The operation requires the GPS provider to be enabled!" );
				}
			}
			finally
			{
				evt?.Dispose();
			}
		}

		private static double ConvertFromDegreeToRadian( double degree )
		{
			// Multiplies by 2π/360; for example 180 degrees gives π and 90 gives π/2.
			return degree * 2.0 * Math.PI / 360.0;
		}

		private void StartListener()
		{
			RunInHandlerThread( StartListenerOnHandlerThread );
		}

		private void StopListener()
		{
			RunInHandlerThread( StopListenerOnHandlerThread );
		}

		/// <summary>
		/// Queues the action on the main looper and returns without waiting, so callers continue
		/// before it runs.
		/// </summary>
		private void RunInHandlerThread( Action action )
		{
			var handler = new Handler( context.MainLooper );

			try
			{
				handler.Post( action );
			}
			finally
			{
				handler?.Dispose();
			}
		}

		#endregion

		#region IPositioningSensor implementation

		public bool HasSsiPositioning
		{
			get { return true; }
		}

		public event EventHandler<PositioningObservationEventArgs> NewPositioningObservations
		{
			// Lock-free subscribe: if another thread swapped the field between the read and
			// CompareExchange, the returned value differs from original and the combine is retried
			// on the newer list.
			add
			{
				EventHandler<PositioningObservationEventArgs> localHandler, original;

				localHandler = newPositioningObservations;
				do
				{
					original = localHandler;
					EventHandler<PositioningObservationEventArgs> newHandler = (EventHandler<PositioningObservationEventArgs>) Delegate.Combine( original, value );
					localHandler = Interlocked.CompareExchange( ref newPositioningObservations, newHandler, original );
				}
				while ( localHandler != original );
			}

			// Same retry loop as add, with Delegate.Remove.
			remove
			{
				EventHandler<PositioningObservationEventArgs> localHandler, original;

				localHandler = newPositioningObservations;
				do
				{
					original = localHandler;
					EventHandler<PositioningObservationEventArgs> newHandler = (EventHandler<PositioningObservationEventArgs>) Delegate.Remove( original, value );
					localHandler = Interlocked.CompareExchange( ref newPositioningObservations, newHandler, original );
				}
				while( localHandler != original );
			}
		}

		private EventHandler<PositioningObservationEventArgs> newPositioningObservations;

		public void StartPositioning()
		{
			// Set before posting so StartListenerOnHandlerThread sees that updates are needed.
			positioning = true;

			StartListener();
		}

		public void StopPositioning()
		{
			// Cleared first; the posted removal only happens if satellite streaming is also off.
			positioning = false;

			StopListener();
		}

		#endregion

		#region ISatelliteSensor implementation

		public bool HasSsiSatellites
		{
			get { return HasSsiPositioning; }
		}

		public event EventHandler<SatelliteUpdateEventArgs> NewSatelliteValues
		{
			add
			{
				EventHandler<SatelliteUpdateEventArgs> localHandler, original;

				localHandler = newSatelliteValues;
				do
				{
					original = localHandler;
					EventHandler<SatelliteUpdateEventArgs> newHandler = (EventHandler<SatelliteUpdateEventArgs>) Delegate.Combine( original, value );
					localHandler = Interlocked.CompareExchange( ref newSatelliteValues, newHandler, original );
				}
				while ( localHandler != original );
			}

			remove
			{
				EventHandler<SatelliteUpdateEventArgs> localHandler, original;

				localHandler = newSatelliteValues;
				do
				{
					original = localHandler;
					EventHandler<SatelliteUpdateEventArgs> newHandler = (EventHandler<SatelliteUpdateEventArgs>) Delegate.Remove( original, value );
					localHandler = Interlocked.CompareExchange( ref newSatelliteValues, newHandler, original );
				}
				while( localHandler != original );
			}
		}

		private EventHandler<SatelliteUpdateEventArgs> newSatelliteValues;

		public void StartSatelliteStreaming()
		{
			// Set before posting, as for positioning, so the handler-thread action sees the need.
			satelliteStreaming = true;

			// Satellites then arrive by two paths: GPS status callbacks and the extras of each
			// location fix.
			RunInHandlerThread( AddGpsStatusListenerOnHandlerThread );

			StartListener();
		}

		public void StopSatelliteStreaming()
		{
			satelliteStreaming = false;

			RunInHandlerThread( RemoveGpsStatusListenerOnHandlerThread );

			StopListener();
		}

		/// <summary>
		/// Reads a snapshot of the handler, so a concurrent unsubscribe cannot null it between the
		/// check and the call. It builds the list from a fresh GetGpsStatus(null) query and drops
		/// satellites whose PRN does not decode.
		/// </summary>
		private void DispatchNewGpsStatusUpdate( GpsEvent gpsEvent )
		{
			var handler = newSatelliteValues;

			if ( handler != null )
			{
				// only create a container if needed ...
				var satellites = new SatelliteContainer();

				// NB: Android.Runtime.JavaList<GpsSatellite> is _NOT_ enumerable!!! ;-)
				// Thus, we need to convert that into an IEnumerable<T> before - here, LINQ is used for that.

				foreach ( var src in lm.GetGpsStatus( null ).Satellites.ToEnumerable() )
				{
					var dst = ConvertFromAndroidEquivalent( src );

					if ( dst != null )
					{
						satellites.Add( dst );
					}
				}

				handler( this, new SatelliteUpdateEventArgs( satellites ) );
			}
		}

		private static Satellite ConvertFromAndroidEquivalent( GpsSatellite satellite )
		{
			// Returns null for PRNs outside the known ranges, and the caller drops them.
			if ( !DecodePrn( satellite.Prn, out var type, out var typeChar, out var number ) )
			{
				// skip unknown ones!
				return null;
			}

			return new Satellite
			{
				Azimuth = ConvertFromDegreeToRadian( satellite.Azimuth ),

				Elevation = ConvertFromDegreeToRadian( satellite.Elevation ),

				Enabled = true,

				Number = number,

				SNR1 = satellite.Snr,

				SatelliteType = type,

				SatelliteTypeChar = typeChar,

				Used = satellite.UsedInFix()
			};
		}

		/// <summary>
		/// Maps a PRN to a constellation, letter and number. For example, 70 gives GLONASS 'R' 6,
		/// 40 gives SBAS 'S' 127, and 205 gives BeiDou 'B' 5. GPS and QZSS keep the PRN as is.
		/// </summary>
		[SuppressMessage( "ReSharper", "CommentTypo" )]
		private static bool DecodePrn( int prn, out SatelliteType type, out char typeChar, out int number )
		{
			// see http://www.gps.gov/technical/prn-codes/
			// and https://cdn.rawgit.com/android/platform_frameworks_base/kitkat-release/location/java/android/location/GpsStatus.java

			if ( prn >= 1 && prn <= 32 )
			{
				// GPS SPS
				type = SatelliteType.GpsSps;
				typeChar = 'G';
				number = prn;
			}
			else if ( prn >= 33 && prn <= 64 )
			{
				// SBAS
				type = SatelliteType.Sbas;
				typeChar = 'S';
				number = prn + 87;
			}
			else if ( prn >= 65 && prn <= 96 )
			{
				// GLONASS
				type = SatelliteType.Glonass;
				typeChar = 'R';
				number = prn - 64;
			}
			else if ( prn >= 193 && prn <= 200 )
			{
				// QZSS
				type = SatelliteType.Qzss;
				typeChar = 'Q';
				number = prn;
			}
			else if ( prn >= 201 && prn <= 235 )
			{
				// BeiDou
				type = SatelliteType.Beidou;
				typeChar = 'B';
				number = prn - 200;
			}
			else
			{
				// Covers 0, negatives, 97 to 192 and above 235; the outputs get placeholders and
				// false is returned.
				type = default( SatelliteType );
				typeChar = '\0';
				number = -1;

				return false;
			}

			return true;
		}

		#endregion

		#region Helper methods

		public void OnLocationChanged( global::Android.Locations.Location location )
		{
			// Latitude and longitude are converted to radians, and a missing altitude becomes 0.
			var coordinates = new Brimeto.Ssi.Interfaces.Gnss.Coordinates(
				ConvertFromDegreeToRadian( location.Latitude ),
				ConvertFromDegreeToRadian( location.Longitude ),
				location.HasAltitude ? location.Altitude : 0 );

			// The null-conditional check yields 0 when Extras is null or has no "satellites" key.
			var satellitesUsed = location.Extras?.ContainsKey( "satellites" ) == true ? location.Extras.GetInt( "satellites" ) : 0;

			var handler = newPositioningObservations;

			if( handler != null )
			{
				var container = new ObservationContainer();

			    try
			    {
			        // A missing key gives 0, which reaches default and so Autonomous. If Extras is
			        // null, the exception is caught and Autonomous is added too, so a solution
			        // type is always present.
			        switch ( location.Extras.GetInt( "diffStatus", 0 /* no data */ ) )
			        {
			            case 2 /* C++ nglss_diff_fix */:
			                container.Add( new SolutionTypeObservation( SolutionType.Fixed ) );
			                break;

			            case 4 /* C++ nglss_diff_code */:
			                container.Add( new SolutionTypeObservation( SolutionType.Code ) );
			                break;

			            case 5 /* C++ nglss_diff_float */:
			                container.Add( new SolutionTypeObservation( SolutionType.Float ) );
			                break;

			            default:
			                container.Add( new SolutionTypeObservation( SolutionType.Autonomous ) );
			                break;
			        }
			    }
			    catch
			    {
			        container.Add( new SolutionTypeObservation( SolutionType.Autonomous ) );
			    }
                
				container.Add( new CoordinateObservation( coordinates ) );

				container.Add( new SatellitesObservation( satellitesUsed ) );

				// This is the Unix epoch, since Location.Time counts UTC milliseconds from it; for
				// example Time 1500 gives 1970-01-01 00:00:01.5.
				var dt2000 = new DateTime( 1970, 01, 01, 0, 0, 0, DateTimeKind.Utc );

				DateTime dateTimeGpsTime = dt2000.AddMilliseconds( location.Time );

				container.Add( new GpsTimeObservation( dateTimeGpsTime, 0 ) );

                try
                {
                    // NaN defaults mark missing keys, and the observation is added only when all
                    // three values are present.
                    var hdop = location.Extras.GetFloat("hdop", float.NaN);
                    var vdop = location.Extras.GetFloat("vdop", float.NaN);
                    var pdop = location.Extras.GetFloat("pdop", float.NaN);

                    if (!float.IsNaN(hdop) && !float.IsNaN(vdop) && !float.IsNaN(pdop))
                    {
                        container.Add(new DilutionOfPrecisionObservation(hdop, vdop, pdop));
                    }
                }
                catch
                {
                }

			    try
			    {
				    // The value is taken as seconds; for example 2.5 becomes a 2.5-second
				    // TimeSpan.
				    if ( location.Extras.ContainsKey( "diffAge" ) )
				    {
					    container.Add( new CorrectionAgeObservation(
						    TimeSpan.FromSeconds( location.Extras.GetFloat( "diffAge" ) ) ) );
				    }
                }
			    catch
			    {}

			    try
			    {
                    // Added only when both values are present.
                    var hrms = location.Extras.GetFloat("hrms", float.NaN);
                    var vrms = location.Extras.GetFloat("vrms", float.NaN);

                    if (!float.IsNaN(hrms) && !float.IsNaN(vrms))
                    {
                        container.Add(new PrecisionObservation(hrms, vrms));
                    }
                }
			    catch
			    {}

                try
                {
                    if (location.Extras.ContainsKey("undulation"))
                    {
						// Added with an empty string as the second argument.
						container.Add(new GeoidUndulationObservation(location.Extras.GetFloat("undulation"), string.Empty));
                    }
                }
                catch
                {
                }

                // All collected observations go out in a single event.
                handler( this, new PositioningObservationEventArgs( container ) );
			}

		    try
		    {
		        // Runs whether or not anyone listens for positions, and needs all six extras keys.
		        // Any exception, such as a null Extras or an array shorter than the count, is
		        // caught and drops the whole satellite update.
		        var satelliteCallback = newSatelliteValues;

		        if (satelliteCallback != null)
		        {
		            if (location.Extras.ContainsKey("satellitesView") &&
		                location.Extras.ContainsKey("satellitesId") &&
		                location.Extras.ContainsKey("satellitesElv") &&
		                location.Extras.ContainsKey("satellitesAzm") &&
		                location.Extras.ContainsKey("satellitesSnr") &&
		                location.Extras.ContainsKey("satellitesUse"))
		            {
		                var numViews = location.Extras.GetInt("satellitesView");

		                var cSatellites = new SatelliteContainer();

		                var vPrns = location.Extras.GetIntArray("satellitesId");
		                var vElevation = location.Extras.GetIntArray("satellitesElv");
		                var vAzimuth = location.Extras.GetIntArray("satellitesAzm");
		                var vSnr = location.Extras.GetIntArray("satellitesSnr");
		                var vUsed = location.Extras.GetBooleanArray("satellitesUse");

		                // Uses the "satellitesView" count as the bound for all five arrays.
		                for (var i = 0; i < numViews; ++i)
		                {
		                    if (DecodePrn(vPrns[i], out var satelliteType, out var satelliteTypeChar,
		                        out var satelliteNumber))
		                    {
		                        var satellite = new Satellite()
		                        {
		                            Number = satelliteNumber,

		                            Elevation = ConvertFromDegreeToRadian(vElevation[i]),

		                            Azimuth = ConvertFromDegreeToRadian(vAzimuth[i]),

		                            SNR1 = vSnr[i],

		                            Enabled = true,

		                            Used = vUsed[i],

		                            SatelliteType = satelliteType,

		                            SatelliteTypeChar = satelliteTypeChar
		                        };

		                        cSatellites.Add(satellite);
		                    }
		                }

		                satelliteCallback(this, new SatelliteUpdateEventArgs(cSatellites));
		            }
		        }
		    }
		    catch
		    {}
        }

		#endregion

		#region Not implemented

		/// <summary>
		/// Provider and status changes are ignored; provider state is checked only in Connect.
		/// </summary>
		public void OnProviderDisabled( string provider )
		{
		}

		public void OnProviderEnabled( string provider )
		{
		}

		public void OnStatusChanged( string provider, Availability status, Bundle extras )
		{
		}

		#endregion

		#region GPS status listener implementation

		public void OnGpsStatusChanged( GpsEvent gpsEvent )
		{
			// Only satellite-status events trigger a dispatch; other GPS events are ignored.
			if ( gpsEvent == GpsEvent.SatelliteStatus )
			{
				DispatchNewGpsStatusUpdate( gpsEvent );
			}
		}

		#endregion

		#region Handler

		private void StartListenerOnHandlerThread()
		{
		    // Checked again when the action runs on the main looper, since the flags may have
		    // changed after it was posted.
		    if ( needServices )
			{
				lm.RequestLocationUpdates( gps, 0, 0, this );
			}
		}

		private void StopListenerOnHandlerThread()
		{
			// Keeps the registration while the other stream still needs it.
			if ( !needServices )
			{
				lm.RemoveUpdates( this );
			}
		}

		private void AddGpsStatusListenerOnHandlerThread()
		{
			lm.AddGpsStatusListener( this );
		}

		private void RemoveGpsStatusListenerOnHandlerThread()
		{
			lm.RemoveGpsStatusListener( this );
		}

		#endregion
	}
}
