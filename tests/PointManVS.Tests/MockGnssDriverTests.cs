using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brimeto.Ssi;
using Brimeto.Ssi.Connection;
using Brimeto.Ssi.Driver.MockBase.Features;
using Brimeto.Ssi.Driver.MockGnss;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Rtk;
using Brimeto.Ssi.DriverCommon.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.DriverCommon.Interfaces.Power;
using Brimeto.Ssi.DriverManagement.Android;
using Brimeto.Ssi.Interfaces.Gnss.Positioning;
using Brimeto.Ssi.Interfaces.Gnss.Rtk;
using Brimeto.Ssi.Interfaces.Gnss.Satellites;
using Brimeto.Ssi.Interfaces.Joystick;
using Brimeto.Ssi.Interfaces.Power;
using Xunit;

namespace PointManVS.Tests
{
    /// <summary>
    /// The mock GNSS receiver (004 on 003) as a caller reaches it through the SSI driver management,
    /// and the rules its positions rest on. Every sensor or simulator is disposed: the simulator's
    /// timer thread is a foreground thread.
    /// </summary>
    public class MockGnssDriverTests
    {
        /// <summary>
        /// Finds the mock driver among the loaded assemblies' drivers, creates its sensor and
        /// connects it.
        /// </summary>
        private static ISensor connectMockGnss()
        {
            IDriverInformation oInfo = DriverManager.ListDrivers().Single(d => d.DisplayName == "Brimeto Mock Gnss");
            ISensor oSensor = DriverManager.CreateDriver(oInfo.UniqueId, null).CreateSensor();
            oSensor.Connect(new ConnectionSettings());
            return oSensor;
        }

        [Fact]
        public void MockGnss_StartedPositioning_DeliversObservations()
        {
            using (ISensor oSensor = connectMockGnss())
            {
                SsiPositioningBase oPositioning = oSensor.GetInterface<SsiPositioningBase>();
                var aObservations = new BlockingCollection<IObservationContainer>();
                oPositioning.NewPositioningObservations += (s, e) => aObservations.Add(e.GetObservations());

                oPositioning.StartPositioning(new PositioningSettings());

                Assert.True(aObservations.TryTake(out IObservationContainer oFirst, 5000));
                Assert.True(aObservations.TryTake(out IObservationContainer oSecond, 5000));
                Assert.True(oFirst.HasObservation<ICoordinateObservation>(ObservationType.Coordinate));
                Assert.Equal(SolutionType.Autonomous, oSecond.GetObservation<SolutionTypeObservation>(ObservationType.SolutionType).SolutionType);
            }
        }

        [Fact]
        public void RtkSurvey_ReachesFixedSolution()
        {
            using (ISensor oSensor = connectMockGnss())
            {
                SsiRtkBase oRtk = oSensor.GetInterface<SsiRtkBase>();
                SsiPositioningBase oPositioning = oSensor.GetInterface<SsiPositioningBase>();
                var aSolutions = new BlockingCollection<SolutionType>();
                oPositioning.NewPositioningObservations += (s, e) => aSolutions.Add(e.GetObservations().GetObservation<SolutionTypeObservation>(ObservationType.SolutionType).SolutionType);
                oPositioning.StartPositioning(new PositioningSettings());
                var oSource = (CorrectionDataSourceNTRIPSettings)oRtk.CreateCorrectionDataSource(CorrectionDataSourceType.NTRIP);

                oRtk.StartSurvey(new SurveySettings(oSource));

                Assert.Equal(SurveyState.Running, oRtk.SurveyState);
                Assert.Equal("MOCK_MOUNT_POINT1", oSource.MountPoint);
                DateTime dtDeadline = DateTime.Now.AddSeconds(5);
                SolutionType nSolution = SolutionType.Autonomous;
                while (nSolution != SolutionType.RtkFixed && aSolutions.TryTake(out nSolution, dtDeadline - DateTime.Now))
                {
                }
                Assert.Equal(SolutionType.RtkFixed, nSolution);
            }
        }

        [Fact]
        public void CancelledSurvey_Throws()
        {
            using (ISensor oSensor = connectMockGnss())
            {
                SsiRtkBase oRtk = oSensor.GetInterface<SsiRtkBase>();
                var oSettings = new SurveySettings(oRtk.CreateCorrectionDataSource(CorrectionDataSourceType.RadioRover));
                Task oStart = Task.Run(() => oRtk.StartSurvey(oSettings));
                Assert.True(SpinWait.SpinUntil(() => oRtk.SurveyState == SurveyState.Starting, 2000));
                Thread.Sleep(200);

                Assert.Throws<Brimeto.Ssi.OperationCanceledException>(() => oRtk.CancelStartSurvey());
                AggregateException oError = Assert.Throws<AggregateException>(() => oStart.Wait(5000));
                Assert.IsType<Brimeto.Ssi.OperationCanceledException>(oError.InnerException);
            }
        }

        [Fact]
        public void SatelliteMask_KeepsBeiDouApartFromQzss()
        {
            using (ISensor oSensor = connectMockGnss())
            {
                SsiSatellitesBase oSatellites = oSensor.GetInterface<SsiSatellitesBase>();

                oSatellites.SetSatelliteMask(new SatelliteMask(new ISatelliteMaskParameter[]
                {
                    new SatelliteMaskParameterTrackBeiDou { TrackBeiDou = false },
                    new SatelliteMaskParameterTrackQZSS { TrackQZSS = true },
                }));

                IEnumerable<ISatelliteMaskParameter> aMask = oSatellites.GetSatelliteMask().Parameters;
                Assert.False(aMask.OfType<ISatelliteMaskParameterTrackBeiDou>().Single().TrackBeiDou);
                Assert.True(aMask.OfType<ISatelliteMaskParameterTrackQZSS>().Single().TrackQZSS);
            }
        }

        [Fact]
        public void SatelliteStreaming_LeavesOutASystemTheMaskTurnsOff()
        {
            using (ISensor oSensor = connectMockGnss())
            {
                SsiSatellitesBase oSatellites = oSensor.GetInterface<SsiSatellitesBase>();
                var aUpdates = new BlockingCollection<ISatelliteContainer>();
                oSatellites.SatellitesUpdate += (s, e) => aUpdates.Add(e.SatelliteContainer);
                oSatellites.SetSatelliteMask(new SatelliteMask(new ISatelliteMaskParameter[]
                {
                    new SatelliteMaskParameterTrackGPS { TrackGPS = false },
                    new SatelliteMaskParameterTrackGlonass { TrackGlonass = true },
                    new SatelliteMaskParameterTrackGalileo { TrackGalileo = true },
                    new SatelliteMaskParameterTrackBeiDou { TrackBeiDou = true },
                }));

                oSatellites.StartSatelliteStreaming();

                Assert.True(aUpdates.TryTake(out ISatelliteContainer oUpdate, 5000));
                Assert.NotEmpty(oUpdate.Satellites);
                Assert.DoesNotContain(oUpdate.Satellites, o => o.SatelliteType == SatelliteType.GPS);
            }
        }

        [Fact]
        public void Battery_DrainsFromAToBThenCharger()
        {
            using (var oSensor = (MockSensor)connectMockGnss())
            {
                SsiPowerBase oPower = oSensor.GetInterface<SsiPowerBase>();
                InternalBattery[] aBatteries = oPower.GetPowerSources<InternalBattery>().ToArray();
                ExternalPower oCharger = oPower.GetPowerSources<ExternalPower>().Single();
                var aSources = new List<IPowerSource>();
                var oOnCharger = new ManualResetEventSlim();
                int nLevelA = -1, nLevelB = -1;
                oPower.CurrentPowerSourceChanged += (s, e) =>
                {
                    if (aSources.Count == 0 || aSources[aSources.Count - 1] != e.PowerSource)
                    {
                        aSources.Add(e.PowerSource);
                    }
                    if (e.PowerSource == oCharger && !oOnCharger.IsSet)
                    {
                        nLevelA = aBatteries[0].Level;
                        nLevelB = aBatteries[1].Level;
                        oOnCharger.Set();
                    }
                };

                oSensor.Simulator.SetInstrumentTimer(1);

                Assert.True(oOnCharger.Wait(10000));
                Assert.Equal(new IPowerSource[] { aBatteries[0], aBatteries[1], oCharger }, aSources.Take(3));
                Assert.Equal(0, nLevelA);
                Assert.Equal(0, nLevelB);
            }
        }

        [Fact]
        public void Simulator_TurnTo_EndsOnTarget()
        {
            using (var oSimulator = new MockSimulator())
            {
                SphericalAngles oTarget = SphericalAngles.Add(oSimulator.IdleAngles, 0.3, 0.0);

                oSimulator.TurnTo(oTarget);

                Assert.False(oSimulator.IsBusy);
                Assert.Equal(oTarget.HorizontalAngle, oSimulator.IdleAngles.HorizontalAngle, 3);
                Assert.Equal(oTarget.VerticalAngle, oSimulator.IdleAngles.VerticalAngle, 3);
            }
        }

        [Fact]
        public void Simulator_DisposedTwice_Returns()
        {
            var oSimulator = new MockSimulator();
            oSimulator.Dispose();

            Assert.True(Task.Run(() => oSimulator.Dispose()).Wait(5000));
        }

        [Fact]
        public void Joystick_TurnsUntilStopped()
        {
            using (var oSensor = (MockSensor)connectMockGnss())
            {
                var oJoystick = new SsiJoystick(oSensor);
                var oTurn = (JoystickTurnPresetDirection)oJoystick.CreateTurn(JoystickTurnType.PresetDirection);
                oTurn.Preset = JoystickPresetDirection.Right;
                oTurn.Speed = 0.1;
                double dStart = oSensor.Simulator.IdleAngles.HorizontalAngle;

                oJoystick.StartJoystick(oTurn);
                Assert.Equal(TurningState.Running, oJoystick.TurningState);
                Thread.Sleep(1100);
                oJoystick.StopJoystick();

                double dStopped = oSensor.Simulator.IdleAngles.HorizontalAngle;
                Assert.Equal(TurningState.Ready, oJoystick.TurningState);
                Assert.True(dStopped - dStart > 0.15);
                Thread.Sleep(600);
                Assert.Equal(dStopped, oSensor.Simulator.IdleAngles.HorizontalAngle, 3);
            }
        }
    }
}
