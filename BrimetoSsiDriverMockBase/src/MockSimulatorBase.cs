using System;
using System.Threading;
using Brimeto.Ssi.Interfaces.Joystick;
using Brimeto.Ssi.Interfaces.Tilt;

namespace Brimeto.Ssi.Driver.MockBase
{
    /// <summary>
    /// Provides a base mocked instrument.
    /// </summary>
    /// <remarks>
    /// This implementation is not thread safe!
    /// </remarks>
    public abstract class MockSimulatorBase : IDisposable
    {
        #region Constants

        /// <summary>
        /// Default instrument timer interval in milliseconds.
        /// </summary>
        private const int DefaultInstrumentTimerIntervalMs = 500;

        /// <summary>
        /// Default instrument EDM measure distance in meters.
        /// </summary>
        private const double DefaultInstrumentEdmMeasureDistance = 10.0;

        /// <summary>
        /// Angle threshold in radians within which a turn is considered complete.
        /// </summary>
        private const double TurnToleranceRadians = 0.1;

        /// <summary>
        /// Tilt threshold in radians above which the instrument is reported as out of level.
        /// </summary>
        private const double TiltToleranceRadians = 0.002617993877991494;

        /// <summary>
        /// Timeout in milliseconds when waiting for the simulator to be no longer busy.
        /// </summary>
        private const int BusyTimeoutMs = 20000;

        #endregion

        #region Fields

        /// <summary>
        /// Random helper for generating variation in angles and distances.
        /// </summary>
        private readonly Random _randomHelper = new Random();

        /// <summary>
        /// Signals if the mock simulator is still busy.
        /// </summary>
        private readonly ManualResetEvent _busyEvent = new ManualResetEvent(false);

        /// <summary>
        /// Helper to block end of instrument timer processing
        /// until the dispose is complete.
        /// </summary>
        private readonly ManualResetEvent _instrumentTimerBlocked = new ManualResetEvent(false);

        /// <summary>
        /// Instrument timer interval in milliseconds.
        /// </summary>
        private int _instrumentTimerIntervalMs = DefaultInstrumentTimerIntervalMs;

        /// <summary>
        /// Simulated EDM distance in meters.
        /// </summary>
        private readonly double _edmDistance;

        /// <summary>
        /// Simulated tilt offset on the X axis in radians.
        /// </summary>
        private readonly double _tiltXOffset;

        /// <summary>
        /// Simulated tilt offset on the Y axis in radians.
        /// </summary>
        private readonly double _tiltYOffset;

        /// <summary>
        /// Horizontal angle adjustment.
        /// </summary>
        private double _horizontalAngleAdjustment;

        /// <summary>
        /// Current idle angles of the instrument.
        /// </summary>
        private SphericalAngles _idleAngles;

        /// <summary>
        /// Horizontal joystick speed applied on every timer tick.
        /// </summary>
        private double _joystickHorizontalSpeed;

        /// <summary>
        /// Vertical joystick speed applied on every timer tick.
        /// </summary>
        private double _joystickVerticalSpeed;

        /// <summary>
        /// Signals if the simulator is busy.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Signals the instrument timer thread to stop.
        /// </summary>
        private bool _isDisposing;

        /// <summary>
        /// Signals if the instrument timer processing is suspended.
        /// </summary>
        private bool _isInstrumentTimerSuspended;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the simulator with randomized angles, distance and tilt
        /// and starts the instrument timer thread.
        /// </summary>
        protected MockSimulatorBase()
        {
            // Idle angles start within ±2.5 degrees of horizontal 0 and vertical 90 degrees;
            // NextDouble() - 0.5 spans [-0.5, 0.5), so times 5.0 gives [-2.5, 2.5) degrees before
            // the conversion to radians.
            _idleAngles = new SphericalAngles(
                (0.0 + (Rnd.NextDouble() - 0.5) * 5.0) / 180.0 * Math.PI,
                (90.0 + (Rnd.NextDouble() - 0.5) * 5.0) / 180.0 * Math.PI);
            // Distance lies in [7.5, 12.5) meters around the 10 meter default and stays fixed for
            // the lifetime of this instance.
            _edmDistance = DefaultInstrumentEdmMeasureDistance + (Rnd.NextDouble() - 0.5) * 5.0;
            // Tilt offsets span ±0.15 degrees, about ±0.0026 radians, which brackets
            // TiltToleranceRadians, so GetTilt reports either Level or OutOfLevel depending on the
            // random draw.
            _tiltXOffset = (Rnd.NextDouble() - 0.5) * 0.3 / 180.0 * Math.PI;
            _tiltYOffset = (Rnd.NextDouble() - 0.5) * 0.3 / 180.0 * Math.PI;
            // The thread is started from the constructor, so ticks can reach an overridden
            // OnInstrumentTimerTicks before a derived constructor has finished. It is a foreground
            // thread, so it keeps the process alive until Dispose stops it.
            new Thread(InstrumentTimerLoop).Start();
        }

        #endregion

        #region Events

        /// <summary>
        /// Raised on every instrument timer tick.
        /// </summary>
        public event EventHandler InstrumentTimerTicks;

        /// <summary>
        /// Raised when the tilt has changed.
        /// </summary>
        public event EventHandler<TiltChangedEventArgs> TiltChanged;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets if the simulator is busy.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (!value)
                {
                    // The event is set before the flag is cleared, so a waiter in
                    // WaitOnNoLongerBusy or Dispose is released as soon as busy ends. Setting true
                    // never resets the event; WaitOnNoLongerBusy resets it itself.
                    _busyEvent.Set();
                }

                _isBusy = value;
            }
        }

        /// <summary>
        /// Gets the current idle angles.
        /// </summary>
        public SphericalAngles IdleAngles
        {
            get { return _idleAngles; }
            protected set { _idleAngles = value; }
        }

        /// <summary>
        /// Gets the random helper.
        /// </summary>
        protected Random Rnd
        {
            get { return _randomHelper; }
        }

        #endregion

        #region Static methods

        /// <summary>
        /// Wait for timeout.
        /// </summary>
        /// <param name="milliseconds">Milliseconds to wait until next tick event.</param>
        public static void WaitTimeOut(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Blocks until the simulator is no longer busy.
        /// </summary>
        public void WaitOnNoLongerBusy()
        {
            // When not busy this returns at once without touching the event.
            if (_isBusy)
            {
                // The reset discards any earlier Set so the wait only ends on the next release. A
                // release that happens between the flag check and this reset is lost, and the wait
                // then runs the full timeout.
                _busyEvent.Reset();
                // This throws after 20 seconds if IsBusy is never set to false.
                if (!_busyEvent.WaitOne(BusyTimeoutMs, false))
                {
                    throw new InvalidOperationException("Mock simulator base is still blocked waiting to be released.");
                }
            }
        }

        /// <summary>
        /// Turns the instrument gradually to the targeted angles.
        /// </summary>
        /// <param name="targetedAngles">The angles to turn to.</param>
        public void TurnTo(SphericalAngles targetedAngles)
        {
            IsBusy = true;

            // Each axis converges geometrically: every pass removes a fifth of the remaining
            // error. For example, a 1.0 radian gap takes 11 steps (0.8, 0.64, ... down to below
            // 0.1), at 200 ms each, so about 2.2 seconds. Targets are compared without wrapping,
            // so 0 and 2π are treated as far apart.
            while (Math.Abs(_idleAngles.HorizontalAngle - targetedAngles.HorizontalAngle) > TurnToleranceRadians
                   || Math.Abs(_idleAngles.VerticalAngle - targetedAngles.VerticalAngle) > TurnToleranceRadians)
            {
                double horizontalStep = Math.Abs(_idleAngles.HorizontalAngle - targetedAngles.HorizontalAngle) > TurnToleranceRadians
                    ? Math.Abs(_idleAngles.HorizontalAngle - targetedAngles.HorizontalAngle) / 5.0
                    : 0.0;
                double verticalStep = Math.Abs(_idleAngles.VerticalAngle - targetedAngles.VerticalAngle) > TurnToleranceRadians
                    ? Math.Abs(_idleAngles.VerticalAngle - targetedAngles.VerticalAngle) / 5.0
                    : 0.0;

                // Both axis updates start from this one snapshot. When both axes move, the
                // vertical assignment rebuilds from the snapshot with a zero horizontal delta,
                // replacing the horizontal step made just before it.
                SphericalAngles currentAngles = GetRandomizedIdleAngles();

                double horizontalDifference = _idleAngles.HorizontalAngle - targetedAngles.HorizontalAngle;
                if (Math.Abs(horizontalDifference) > TurnToleranceRadians)
                {
                    _idleAngles = SphericalAngles.Add(currentAngles, -horizontalStep * Math.Sign(horizontalDifference), 0.0);
                }

                double verticalDifference = _idleAngles.VerticalAngle - targetedAngles.VerticalAngle;
                if (Math.Abs(verticalDifference) > TurnToleranceRadians)
                {
                    _idleAngles = SphericalAngles.Add(currentAngles, 0.0, -verticalStep * Math.Sign(verticalDifference));
                }

                WaitTimeOut(200);
            }

            // This snaps to the exact target, removing the up-to-0.1 radian residue and the random
            // jitter.
            _idleAngles = targetedAngles;
            IsBusy = false;
        }

        /// <summary>
        /// Gets if the instrument is on face 1.
        /// </summary>
        /// <returns>True if the instrument is on face 1.</returns>
        public bool IsInstrumentOnFace1()
        {
            // Face 1 means the vertical angle lies in [0, π), [2π, 3π) and so on. Truncation
            // toward zero makes small negative angles count as face 1 as well.
            return (int)(_idleAngles.VerticalAngle / Math.PI) % 2 == 0;
        }

        /// <summary>
        /// Sets the instrument timer interval.
        /// </summary>
        /// <param name="ms">Interval in milliseconds.</param>
        public void SetInstrumentTimer(int ms)
        {
            // The new value takes effect only after the current sleep in the timer loop has ended.
            // A value of 0 makes the loop spin without waiting, and a negative value other than -1
            // makes Thread.Sleep throw on the timer thread.
            _instrumentTimerIntervalMs = ms;
        }

        /// <summary>
        /// Starts the joystick movement in a preset direction.
        /// </summary>
        /// <param name="direction">The direction to turn in.</param>
        /// <param name="speedPercent">Speed in percent of full speed, one radian per tick.</param>
        public void StartJoystick(JoystickPresetDirection direction, int speedPercent)
        {
            double speed = speedPercent / 100.0;
            _joystickHorizontalSpeed = direction == JoystickPresetDirection.Left ? -speed : direction == JoystickPresetDirection.Right ? speed : 0.0;
            _joystickVerticalSpeed = direction == JoystickPresetDirection.Up ? -speed : direction == JoystickPresetDirection.Down ? speed : 0.0;
        }

        /// <summary>
        /// Starts the joystick movement with the given speeds.
        /// </summary>
        /// <param name="horizontalSpeed">Horizontal speed in radians per tick.</param>
        /// <param name="verticalSpeed">Vertical speed in radians per tick.</param>
        public void StartJoystick(double horizontalSpeed, double verticalSpeed)
        {
            _joystickHorizontalSpeed = horizontalSpeed;
            _joystickVerticalSpeed = verticalSpeed;
        }

        /// <summary>
        /// Stops the joystick movement.
        /// </summary>
        public void StopJoystick()
        {
            IsBusy = true;
            // This simulates deceleration time and keeps the busy state visible for 500 ms.
            WaitTimeOut(500);
            _joystickHorizontalSpeed = _joystickVerticalSpeed = 0.0;
            IsBusy = false;
        }

        /// <summary>
        /// Sets the horizontal angle adjustment.
        /// </summary>
        /// <param name="value">The adjustment value.</param>
        public void SetHorizontalAngleAdjustment(double value)
        {
            _horizontalAngleAdjustment = value;
        }

        /// <summary>
        /// Gets the horizontal angle adjustment.
        /// </summary>
        /// <returns>The adjustment value.</returns>
        public double GetHorizontalAngleAdjustment()
        {
            return _horizontalAngleAdjustment;
        }

        /// <summary>
        /// Gets the simulated level tilt.
        /// </summary>
        /// <returns>The level tilt.</returns>
        public LevelTilt GetTilt()
        {
            SphericalAngles angles = GetRandomizedIdleAngles();
            double horizontalAngle = angles.HorizontalAngle;
            double tiltY = GetRandomizedTiltY();
            double tiltX = GetRandomizedTiltX();
            // The tilt offsets are rotated by the horizontal angle so the reported tilt follows
            // the instrument's orientation. Both products in the Y term carry a positive sign.
            double rotatedX = tiltX * Math.Cos(horizontalAngle) + tiltY * Math.Sin(horizontalAngle);
            double rotatedY = tiltX * Math.Sin(horizontalAngle) + tiltY * Math.Cos(horizontalAngle);

            TiltState state = TiltState.Level;
            // Either axis beyond the tolerance marks the instrument as out of level.
            if (Math.Abs(rotatedX) > TiltToleranceRadians || Math.Abs(rotatedY) > TiltToleranceRadians)
            {
                state = TiltState.OutOfLevel;
            }

            // LevelTilt takes Y before X.
            return new LevelTilt(state, rotatedY, rotatedX);
        }

        /// <summary>
        /// Disposes the simulator and stops the instrument timer.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Protected methods

        /// <summary>
        /// Suspends the instrument timer processing.
        /// </summary>
        protected void SuspendInstrumentTimer()
        {
            _isInstrumentTimerSuspended = true;
        }

        /// <summary>
        /// Resumes the instrument timer processing.
        /// </summary>
        protected void ResumeInstrumentTimer()
        {
            _isInstrumentTimerSuspended = false;
        }

        /// <summary>
        /// Gets the idle angles with a small random variation.
        /// </summary>
        /// <returns>The randomized angles.</returns>
        protected SphericalAngles GetRandomizedIdleAngles()
        {
            return new SphericalAngles(
                _idleAngles.HorizontalAngle + (Rnd.NextDouble() - 0.5) * 0.0001 / 180.0 * Math.PI,
                _idleAngles.VerticalAngle + (Rnd.NextDouble() - 0.5) * 0.0001 / 180.0 * Math.PI);
        }

        /// <summary>
        /// Gets the distance with a small random variation.
        /// </summary>
        /// <returns>The randomized distance in meters.</returns>
        protected double GetRandomizedDistance()
        {
            return _edmDistance + (Rnd.NextDouble() - 0.5) * 0.001;
        }

        /// <summary>
        /// Raises the timer events, applies the joystick movement and reports the tilt.
        /// </summary>
        protected virtual void OnInstrumentTimerTicks()
        {
            // The handler is copied to a local so an unsubscribe on another thread between the
            // check and the call cannot cause a null invocation.
            EventHandler timerHandler = InstrumentTimerTicks;
            if (timerHandler != null)
            {
                timerHandler(this, EventArgs.Empty);
            }

            // Joystick speeds are added per tick, so the angular rate is speed divided by the tick
            // interval. The jitter from GetRandomizedIdleAngles is persisted, so the angles drift
            // by a random walk even while idle.
            _idleAngles = SphericalAngles.Add(GetRandomizedIdleAngles(), _joystickHorizontalSpeed, _joystickVerticalSpeed);

            EventHandler<TiltChangedEventArgs> tiltHandler = TiltChanged;
            if (tiltHandler != null)
            {
                // This fires on every tick, whether or not the tilt actually changed.
                tiltHandler(this, new TiltChangedEventArgs(GetTilt()));
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Instrument timer thread processing.
        /// </summary>
        private void InstrumentTimerLoop()
        {
            while (!_isDisposing)
            {
                // The interval is read before each sleep, so the loop can take up to one full
                // interval to notice _isDisposing.
                WaitTimeOut(_instrumentTimerIntervalMs);
                // While suspended the loop keeps sleeping and checking for disposal, but it raises
                // no events and applies no joystick movement.
                if (!_isInstrumentTimerSuspended)
                {
                    OnInstrumentTimerTicks();
                }
            }

            // This signals Dispose that the loop has exited and no further tick will run.
            _instrumentTimerBlocked.Set();
        }

        /// <summary>
        /// Disposes the simulator.
        /// </summary>
        /// <param name="disposing">True when called from <see cref="Dispose()"/>.</param>
        private void Dispose(bool disposing)
        {
            if (!disposing || _isDisposing)
            {
                return;
            }

            // Dispose waits up to 20 seconds for a running TurnTo or StopJoystick to finish, and
            // throws instead of stopping the thread if the wait runs out.
            if (_isBusy)
            {
                if (!_busyEvent.WaitOne(BusyTimeoutMs, false))
                {
                    throw new InvalidOperationException("MockSimulatorBase is still blocked waiting to be released.");
                }
            }

            // The reset happens before the stop flag is set, so only the loop's final Set can
            // release the wait below. Calling Dispose from inside an event handler blocks forever,
            // because the timer thread would be waiting on itself.
            _instrumentTimerBlocked.Reset();
            _isDisposing = true;
            // There is no timeout here; this returns only after the timer thread has left its
            // loop.
            _instrumentTimerBlocked.WaitOne();
        }

        /// <summary>
        /// Gets the tilt X offset with a small random variation.
        /// </summary>
        private double GetRandomizedTiltX()
        {
            return _tiltXOffset + (Rnd.NextDouble() - 0.5) * 0.0001 / 180.0 * Math.PI;
        }

        /// <summary>
        /// Gets the tilt Y offset with a small random variation.
        /// </summary>
        private double GetRandomizedTiltY()
        {
            return _tiltYOffset + (Rnd.NextDouble() - 0.5) * 0.0001 / 180.0 * Math.PI;
        }

        #endregion
    }
}
