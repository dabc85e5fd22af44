using System;
using System.Collections.Concurrent;
using System.Linq;
using Android.Locations;
using Android.OS;
using Brimeto.Ssi;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.DriverCommon.Connection;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.DriverManagement.Android;
using Brimeto.Ssi.Interfaces.Gnss;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The phone's GPS driver (002) as a caller reaches it through the SSI driver management, with
    /// the Android host stand-in's location service feeding it as Android would.
    /// </summary>
    public class AndroidGpsDriverTests
    {
        /// <summary>
        /// Finds "Brimeto Controller GPS", creates its sensor and connects it with the application
        /// context; also gives the location manager the sensor listens to.
        /// </summary>
        private static ISensor connectPhoneGps(out LocationManager oLocationManager)
        {
            IDriverInformation oInfo = DriverManager.ListDrivers().Single(d => d.DisplayName == "Brimeto Controller GPS");
            ISensor oSensor = DriverManager.CreateDriver(oInfo.UniqueId, null).CreateSensor();
            var oParameter = (ConnectionParameterAndroidServiceSettings)oSensor.CreateConnectionParameter(ConnectionParameterType.AndroidServiceSettings);
            oParameter.Context = Android.App.Application.Context;
            // A connect without parameters is refused and leaves the sensor free to connect.
            Assert.Throws<ArgumentException>(() => oSensor.Connect(new ConnectionSettings { ConnectionParameters = new IConnectionParameter[0] }));
            oSensor.Connect(new ConnectionSettings { ConnectionParameters = new IConnectionParameter[] { oParameter } });
            oLocationManager = (LocationManager)Android.App.Application.Context.GetSystemService(Android.Content.Context.LocationService);
            return oSensor;
        }

        /// <summary>Runs an action on the main looper after what the driver has posted there.</summary>
        private static void postToMainLooper(Action oAction) => new Handler(Looper.MainLooper).Post(oAction);

        [Fact]
        public void PhoneGps_StartedPositioning_TurnsAFixIntoAnObservation()
        {
            using (ISensor oSensor = connectPhoneGps(out LocationManager oLocationManager))
            {
                SsiPositioningBase oPositioning = oSensor.GetInterface<SsiPositioningBase>();
                var aObservations = new BlockingCollection<IObservationContainer>();
                oPositioning.NewPositioningObservations += (s, e) => aObservations.Add(e.GetObservations());
                oPositioning.StartPositioning(new PositioningSettings());

                var oFix = new Location(LocationManager.GpsProvider) { Latitude = 47.5, Longitude = 8.25, Altitude = 412.5, Time = 86400000 };
                oFix.Extras = new Bundle();
                oFix.Extras.PutInt("satellites", 9);
                oFix.Extras.PutInt("diffStatus", 2);
                postToMainLooper(() => oLocationManager.SetTestProviderLocation(LocationManager.GpsProvider, oFix));

                Assert.True(aObservations.TryTake(out IObservationContainer oObservations, 5000));
                Coordinates oCoordinates = oObservations.GetObservation<ICoordinateObservation>(ObservationType.Coordinate).Coordinates;
                Assert.Equal(47.5 * Math.PI / 180, oCoordinates.Latitude, 12);
                Assert.Equal(8.25 * Math.PI / 180, oCoordinates.Longitude, 12);
                Assert.Equal(412.5, oCoordinates.Height);
                Assert.Equal(SolutionType.Fixed, oObservations.GetObservation<SolutionTypeObservation>(ObservationType.SolutionType).SolutionType);
                Assert.False(aObservations.TryTake(out _, 200));
            }
        }

        [Fact]
        public void PhoneGps_SatelliteStatus_DecodesPrnsIntoSystems()
        {
            using (ISensor oSensor = connectPhoneGps(out LocationManager oLocationManager))
            {
                SsiSatellitesBase oSatellites = oSensor.GetInterface<SsiSatellitesBase>();
                var aUpdates = new BlockingCollection<ISatelliteContainer>();
                oSatellites.SatellitesUpdate += (s, e) => aUpdates.Add(e.SatelliteContainer);
                oSatellites.StartSatelliteStreaming();

                int[] aPrns = { 5, 40, 70, 150, 195, 210 };
                postToMainLooper(() => oLocationManager.SetTestSatellites(aPrns.Select(n => new GpsSatellite(n, 90, 45, 30, true))));

                Assert.True(aUpdates.TryTake(out ISatelliteContainer oContainer, 5000));
                var aDecoded = oContainer.Satellites.Cast<Satellite>().Select(o => (o.SatelliteType, o.SatelliteTypeChar, o.Number)).ToArray();
                Assert.Equal(new[]
                {
                    (SatelliteType.GpsSps, 'G', 5), (SatelliteType.Sbas, 'S', 127), (SatelliteType.Glonass, 'R', 6),
                    (SatelliteType.Qzss, 'Q', 195), (SatelliteType.Beidou, 'B', 10)
                }, aDecoded);
            }
        }
    }
}
