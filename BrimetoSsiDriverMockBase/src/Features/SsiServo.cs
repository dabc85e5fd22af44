using System;
using System.Collections.Generic;
using System.Linq;
using Brimeto.Ssi.DriverCommon.Interfaces.Servo;
using Brimeto.Ssi.Interfaces.Servo;

// ReSharper disable CheckNamespace
namespace Brimeto.Ssi.Driver.MockBase.Features
	// ReSharper restore CheckNamespace
{
	/// <summary>
	/// Implements an <see cref="ISsiServoBase"/> interface and simulates turn to.
	/// </summary>
	public class SsiServo : SsiServoBase
	{
		private readonly MockSensorBase _sensorMockBase;
		private bool _cancelTurnTo;

		/// <summary>
		/// Initializes a new instance of the <see cref="SsiServo"/> class.
		/// </summary>
		/// <param name="sensor">Specifies an instance of the <see cref="MockSensorBase"/> class.</param>
		public SsiServo(MockSensorBase sensor)
		{
			_sensorMockBase = sensor;
		}

		/// <summary>
		/// Creates a new turn to feature.
		/// </summary>
		/// <param name="turnToFeatureType">Specifies the turn to feature type.</param>
		/// <exception cref="ArgumentException">If the turn to parameter type is not supported.</exception>
		public override ITurnToFeature CreateTurnToFeature(TurnToFeatureType turnToFeatureType)
		{
			throw new ArgumentException(@"Turn to feature type is not supported.", @"Turn to feature type");
		}

		/// <summary>
		/// Turn to the previously set target orientation and tilt.
		/// </summary>
		/// <param name="parameter"></param>
		/// <exception cref="ArgumentNullException">If the parameter is null.</exception>
		/// <exception cref="ArgumentException">If the parameter is not an instance of an <see cref="ITurnToParameterAngle"/>.</exception>
		/// <exception cref="OperationCanceledException">If the turn to operation has been canceled.</exception>
		/// <remarks>After the gun has turned to the target position the direction will be locked until <see cref="OperationCanceledException"/> is thrown.</remarks>
		public override void TurnTo(ITurnToParameter parameter)
		{
			if (parameter == null)
			{
				throw new ArgumentNullException(@"Parameter");
			}
			TurnTo(new TurnToSettings(parameter));
		}

		/// <summary>
		/// Turn to the previously set target orientation and tilt.
		/// </summary>
		/// <param name="turnToSettings"></param>
		/// <exception cref="ArgumentNullException">If the turn to settings are null.</exception>
		/// <exception cref="ArgumentException">If the parameter is not an instance of an <see cref="ITurnToParameterAngle"/>.</exception>
		/// <exception cref="OperationCanceledException">If the turn to operation has been canceled.</exception>
		/// <remarks>After the gun has turned to the target position the direction will be locked until <see cref="OperationCanceledException"/> is thrown.</remarks>
		public override void TurnTo(TurnToSettings turnToSettings)
		{
			// The flag is cleared before any check, so a cancel requested before this call has no
			// effect on it.
			_cancelTurnTo = false;

			if (turnToSettings == null)
			{
				throw new ArgumentNullException(@"Turn to settings.");
			}

			_sensorMockBase.ThrowSensorErrors();

			try
			{
				TurnToState = TurnToState.TurnToStarted;

				var angles = turnToSettings.Parameter as ITurnToParameterAngle;
				if (angles != null)
				{
					_sensorMockBase.Simulator.TurnTo(angles.Angles);
				}
				else
				{
					// Only angle parameters are supported; anything else is rejected after the
					// state is already set to started.
					throw new ArgumentException(@"Unsupported ITurnToParameter.", @"Turn to settings");
				}
				MockSimulatorBase.WaitTimeOut(200);
				// Cancellation is only seen after the fixed wait, so a cancel arriving while the
				// simulator is turning still lets the turn complete and then throws.
				if (_cancelTurnTo)
				{
					throw new OperationCanceledException(@"Operation has been canceled.");
				}
			}
			finally
			{
				// The state always returns to done, including when the parameter is rejected, the
				// simulator throws or the turn is cancelled; a null settings or a sensor error
				// throws before the state is touched.
				TurnToState = TurnToState.TurnToDone;
			}
		}

		/// <summary>
		/// Cancels an ongoing turn to operation.
		/// </summary>
		public override void CancelTurnTo()
		{
			// If a sensor error is raised here the cancel flag is not set, so the running turn is
			// not cancelled.
			_sensorMockBase.ThrowSensorErrors(true);
			_cancelTurnTo = true;
		}

		/// <summary>
		/// Lists supported turn to parameter types.
		/// </summary>
		public override IEnumerable<TurnToParameterType> ListSupportedTurnToParameterTypes()
		{
			yield return TurnToParameterType.Angle;
		}

		/// <summary>
		/// Lists supported turn to feature types.
		/// </summary>
		/// <remarks>This list is dependant on a selected turn to parameter type.</remarks>
		/// <param name="turnToParameterType">Returns supported turn to feature types dependant on a selected turn to parameter type.</param>
		public override IEnumerable<TurnToFeatureType> ListSupportedTurnToFeatureTypes(TurnToParameterType turnToParameterType)
		{
			// No turn to feature types exist for any parameter type, which matches the feature
			// factory always throwing.
			return Enumerable.Empty<TurnToFeatureType>();
		}

		/// <summary>
		/// Creates a new turn to parameter.
		/// </summary>
		/// <param name="turnToParameterType">Specifies the parameter type.</param>
		/// <exception cref="ArgumentException">If the turn to parameter type is not supported.</exception>
		public override ITurnToParameter CreateTurnToParameter(TurnToParameterType turnToParameterType)
		{
			if (turnToParameterType != TurnToParameterType.Angle)
				throw new ArgumentException(@"Unsupported turn to parameter.", @"turn to parameter type");

			// Default target with the values 0, pi, pi and 2 pi, in the order the constructor
			// takes them.
			return new TurnToParameterAngle(0, Math.PI, Math.PI, Math.PI*2.0);
		}
	}
}
