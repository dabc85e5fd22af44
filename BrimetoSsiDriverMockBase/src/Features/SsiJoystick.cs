/*
 * Mock joystick that offers preset-direction and variable-direction turns and forwards start and
 * stop requests to the sensor's simulator. StartJoystick checks the turn and the sensor, moves
 * TurningState to Starting, dispatches on the turn type in StartJoystickInternal and ends in
 * Running, restoring Ready if anything throws. StopJoystick passes through Stopping to Ready and
 * restores Running on a throw. CreateTurn builds the turn objects that callers pass back into
 * StartJoystick.
 */
using System;
using System.Collections.Generic;
using Brimeto.Ssi.DriverCommon.Interfaces.Joystick;
using Brimeto.Ssi.Interfaces.Joystick;

namespace Brimeto.Ssi.Driver.MockBase.Features
{
    /// <inheritdoc cref="SsiJoystickBase" />
    public class SsiJoystick : SsiJoystickBase
    {
        /// <summary>
        /// Supplies the simulator that receives joystick commands and the sensor-error check run
        /// before each start or stop.
        /// </summary>
        private readonly MockSensorBase _sensor;

        /// <summary>
        /// Initializes a <see cref="SsiJoystick"/> object.
        /// </summary>
        /// <param name="sensor">Pointer to a sensor that you can use to get notifications for sensor errors.</param>
        public SsiJoystick(MockSensorBase sensor)
        {
            _sensor = sensor;
        }

        /// <inheritdoc />
        public override IEnumerable<JoystickTurnType> ListSupportedTurnTypes()
        {
            yield return JoystickTurnType.PresetDirection;
            yield return JoystickTurnType.VariableDirection;
        }

        /// <inheritdoc />
        public override IJoystickTurn CreateTurn(JoystickTurnType turnType)
        {
            if (IsSupported(turnType) == false)
            {
                throw new ArgumentException("Unsupported turn type. Use ListSupportedTurnTypes() to get supported types.", "Turn type");
            }

            if (turnType == JoystickTurnType.PresetDirection)
            {
                return new JoystickTurnPresetDirection(1d);
            }

            if (turnType == JoystickTurnType.VariableDirection)
            {
                return new JoystickTurnVariableDirection(1d);
            }

            // Reached only if IsSupported accepts a type other than the two handled above.
            throw new ArgumentOutOfRangeException(turnType.ToString());
        }

        /// <inheritdoc />
        public override void StartJoystick(IJoystickTurn turn)
        {
            if (turn == null)
            {
                throw new ArgumentNullException(nameof(turn));
            }

            if (IsSupported(turn.Type) == false)
            {
                throw new ArgumentException("Given joystick turn is not supported.", nameof(turn));
            }

            // Runs before any state change, so a pending sensor error leaves TurningState as it
            // was.
            _sensor.ThrowSensorErrors();

            try
            {
                TurningState = (TurningState.Starting);
                StartJoystickInternal(turn);
            }
            catch
            {
                // Rolls back to Ready so a failed start does not stay in Starting; the bare throw
                // keeps the original exception and stack trace.
                TurningState = (TurningState.Ready);
                throw;
            }

            TurningState = (TurningState.Running);
        }

        /// <inheritdoc />
        public override void StopJoystick()
        {
            _sensor.ThrowSensorErrors();

            try
            {
                TurningState = (TurningState.Stopping);

                _sensor.Simulator.StopJoystick();

                TurningState = (TurningState.Ready);
            }
            catch
            {
                // A failed stop puts the state back to Running, treating the joystick as still
                // moving.
                TurningState = (TurningState.Running);
                throw;
            }
        }

        #region Internal methods

        private void StartJoystickInternal(IJoystickTurn turn)
        {
            IJoystickTurnPresetDirection presetDirectionTurn;

            // The casts below hold because StartJoystick has already checked the type; a type
            // matching neither case reaches no simulator call.
            switch (turn.Type)
            {
                case JoystickTurnType.PresetDirection:
                    presetDirectionTurn = (IJoystickTurnPresetDirection)turn;
                    // Speed is scaled by 100 and truncated to an int, so 1.0 becomes 100 and 0.257
                    // becomes 25.
                    _sensor.Simulator.StartJoystick(presetDirectionTurn.Preset,(int)(presetDirectionTurn.Speed * 100));
                    break;
                case JoystickTurnType.VariableDirection:
                    IJoystickTurnVariableDirection variableDirectionTurn = (IJoystickTurnVariableDirection)turn;

                    _sensor.Simulator.StartJoystick(variableDirectionTurn.HorizontalSpeed, variableDirectionTurn.VerticalSpeed);
                    break;
            }
        }

        #endregion
    }
}
