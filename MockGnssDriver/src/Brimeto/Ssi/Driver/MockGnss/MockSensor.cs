/*
 * Builds the mock GNSS sensor on the base sensor class and keeps the simulator it receives, which
 * is also handed to the base constructor. On connection, base handling runs first and then the
 * simulator is reset. The interface set comes from an iterator that passes this sensor to each
 * adapter it yields.
 */
using System.Collections.Generic;
using MockGnssDriver;
using Brimeto.Ssi.Driver.MockBase;
using Brimeto.Ssi.Driver.MockBase.Features;
using Brimeto.Ssi.Driver.MockGnss.Features;
namespace Brimeto.Ssi.Driver.MockGnss
{
    /// <summary>
    /// Mock gnss "hardware" sensor
    /// </summary>
    public class MockSensor : MockSensorBase
    {        
        private MockSimulator m_Simulator;

        #region simulator
        public MockSimulator Simulator
        {
            get { return m_Simulator;  }
            private set { m_Simulator = value; }
        }
        #endregion

        #region end of sensor, beginning of interface code

        #region constructor
        /// <summary>
        /// The base class and the Simulator property share the same simulator instance, so both see
        /// one state.
        /// </summary>
        internal MockSensor(MockDriverBase driver, MockSimulator gnsssimulator) : base(driver, gnsssimulator)
        {
            Simulator = gnsssimulator;            
        }
        #endregion

        #region MockSensorBase
        /// <summary>
        /// make sure simulator clears out its state when sensor is connected
        /// </summary>
        protected override void OnConnected()
        {
            base.OnConnected();
            // This runs after base.OnConnected, so each connection starts from a cleared
            // simulator.
            Simulator.Reset();
        }

        /// <summary>
        /// get all the interfaces on the sensor
        /// </summary>
        protected override IEnumerable<ISsiInterface> CreateInterfaces()
        {
            // Adapters are created only when the sequence is enumerated, and anew on each
            // enumeration.
            yield return new SsiSensorProperties(this);

            yield return new SsiPower(this);
            yield return new MockOptionCodeAdapter(this);
            yield return new MockAntennaAdapter(this);
            yield return new RtxQuickStartSession(this);
            yield return new MockPositioningProvider(this);
            yield return new MockElectronicBubbleAdapter(this);
            yield return new MockRtkDriver(this);
            yield return new SimulatedSatellites(this);
            yield return new MockNmeaOutputAdapter(this);
            // Unlike the adapters above, subscriptions get no sensor reference.
            yield return new SsiSubscriptions();
        }
        #endregion

        #endregion        
    }
}
