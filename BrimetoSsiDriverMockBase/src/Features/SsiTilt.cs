using System;
using System.Collections.Generic;
using Brimeto.Ssi.DriverCommon.Interfaces.Tilt;
using Brimeto.Ssi.Interfaces;
using Brimeto.Ssi.Interfaces.Tilt;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
	/// <summary>
	/// Provides tilt values.
	/// </summary>
	public class SsiTilt : SsiTiltBase
	{
		readonly MockSensorBase _sensor;
		private bool _streamingTiltValues;
		private TiltState _tiltState;

		/// <summary>
		/// Initializes a new instance of the <see cref="T:Brimeto.Ssi.Driver.MockBase.Features.SsiTilt"></see> class.
		/// </summary>
		/// <param name="sensor">Specifies the mock sensor.</param>
		public SsiTilt(MockSensorBase sensor)
		{
			_sensor = sensor;
			// The handler is attached for the lifetime of the simulator and never detached here.
			_sensor.Simulator.TiltChanged += Simulator_TiltChanged;
			_streamingTiltValues = false;
		}

		/// <summary>
		/// Lists supported tilt states.
		/// </summary>
        /// <remarks>Should list the present tilt states in an increasing angle order.</remarks>
		public override IEnumerable<TiltState> ListSupportedTiltStates()
		{
			yield return TiltState.Normal;
			yield return TiltState.Inverted;
		}

		/// <summary>
		/// Gets the current tilt value.
		/// </summary>
		/// <returns>The current tilt value.</returns>
		/// <exception cref="ArgumentOutOfRangeException">If the call was not successful due to some sensor issue or configuration.</exception>
		public override LevelTilt GetTilt()
		{
			_sensor.ThrowSensorErrors();
			return _sensor.Simulator.GetTilt();
		}

		/// <summary>
		/// Start streaming tilt values.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">If the call was not successful due to some sensor issue or configuration.</exception>
		public override void StartStreamingTiltValues()
		{
			_sensor.ThrowSensorErrors();
			StreamingState = StreamingState.StreamingStarting;
			// The flag is set between the two state changes, so events can be forwarded as soon as
			// it is true, before the started state is published.
			_streamingTiltValues = true;
			StreamingState = StreamingState.StreamingStarted;
		}

		/// <summary>
		/// Stop streaming tilt values.
		/// </summary>
		/// <exception cref="ArgumentOutOfRangeException">If the call was not successful due to some sensor issue or configuration.</exception>
		public override void StopStreamingTiltValues()
		{
			_sensor.ThrowSensorErrors();
			StreamingState = StreamingState.StreamingStopping;
			_streamingTiltValues = false;
			StreamingState = StreamingState.StreamingStopped;
		}

		private void Simulator_TiltChanged(object sender, TiltChangedEventArgs e)
		{
			// Tilt values are forwarded only while streaming, but state changes below are reported
			// regardless of streaming.
			if (_streamingTiltValues)
			{
				OnTiltChanged(e);
			}

			// The stored state starts as the enum default, so the first event reports a change
			// only if its state differs from that default.
			if (_tiltState != e.Tilt.State)
			{
				OnTiltStateChanged(new TiltStateChangedEventArgs(e.Tilt.State));
				// The stored state is updated after the event is raised, so a handler that reads
				// it still sees the previous state.
				_tiltState = e.Tilt.State;
			}
		}
	}
}
