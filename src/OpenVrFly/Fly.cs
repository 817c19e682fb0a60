/*
 * Flies the player by shifting the chaperone's working standing zero pose a little on every tick
 * of a background loop, at a speed set by touchpad deflection and along a yaw and pitch taken from
 * where the flying controller points. Start starts the clock and the loop, and SetConfiguration
 * swaps in the configuration that the next tick reads. Each tick reads both controllers, detects
 * fly-button edges and advances a small state machine, which decides whether to move. Finish
 * raises a stop flag and awaits the loop. Only then does it clear the fade, revert the working
 * copy to the saved chaperone pose and commit that to Temp, so that no tick can move the pose
 * after the revert.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Valve.VR;

namespace OpenVrFly
{
    /// <summary>
    /// Flies the player through whatever SteamVR shows by shifting the play space (the chaperone's
    /// standing zero pose) while the fly button is held or toggled on a controller.
    /// </summary>
    public class Fly
    {
        /// <summary>
        /// The order here fixes the index used in every per-controller array and in
        /// _flyingController: 0 is the left hand, 1 the right.
        /// </summary>
        private static readonly ETrackedControllerRole[] ControllerRoles = { ETrackedControllerRole.LeftHand, ETrackedControllerRole.RightHand };

        /// <summary>
        /// In hold mode the states run Idle, Flying on press, then Idle on release. In toggle mode
        /// they run Idle, AwaitingRelease on press, Flying on release, then Idle or SlowingDown on
        /// the next press. SlowingDown returns to Idle after one second.
        /// </summary>
        private enum FlyState
        {
            Idle,
            /// <summary>
            /// Toggle mode only: flying starts when the press that engaged it is let go, using the
            /// pose at that moment.
            /// </summary>
            AwaitingRelease,
            Flying,
            /// <summary>
            /// Toggle mode without quick return: speed fades linearly to zero over the second after
            /// the stopping press.
            /// </summary>
            SlowingDown
        }

        /// <summary>
        /// Volatile because SetConfiguration runs on another thread while the loop reads this. It
        /// is replaced whole, and Update gets one snapshot per tick as a parameter.
        /// </summary>
        private volatile Configuration _configuration = new Configuration();
        /// <summary>
        /// Set once by Finish and checked by the loop after each delay, so the loop ends within one
        /// UpdateDelay.
        /// </summary>
        private volatile bool _isStopping;
        private Task _updateLoop;

        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Starts at zero, so the first tick measures from the moment Start started the clock.
        /// </summary>
        private TimeSpan _lastTickTime;
        /// <summary>
        /// Previous tick's button states per controller, kept in every state so that a press held
        /// through SlowingDown does not count as a new press.
        /// </summary>
        private readonly bool[] _wasFlyButtonPressed = new bool[ControllerRoles.Length];

        private FlyState _state = FlyState.Idle;
        /// <summary>
        /// Index into ControllerRoles of the controller that engaged flying.
        /// </summary>
        private int _flyingController;
        /// <summary>
        /// When the stopping press came; drives both the SlowingDown fade and its one-second
        /// timeout.
        /// </summary>
        private TimeSpan _slowDownStartTime;
        /// <summary>
        /// Radians around the vertical axis; 0 flies along -Z and positive turns toward +X.
        /// </summary>
        private double _yaw;
        /// <summary>
        /// Radians above level; positive climbs.
        /// </summary>
        private double _pitch;
        /// <summary>
        /// The touchpad point touched when flying began, or first touched after it; null until then.
        /// </summary>
        private (float x, float y)? _startPoint;
        /// <summary>
        /// The last fade that was sent, so FadeToColor runs only when restriction changes.
        /// </summary>
        private bool _isVisionRestricted;

        public void Start()
        {
            // The clock must be running before the first tick reads it.
            _clock.Start();
            _updateLoop = RunUpdateLoop();
        }

        public void SetConfiguration(Configuration configuration)
        {
            // Takes effect on the next tick; a delay that is already under way keeps the old
            // UpdateDelay.
            _configuration = configuration;
        }

        /// <summary>
        /// Stops the update loop, then lifts the vision restriction and puts the play space back.
        /// A Fly that was never started has nothing to undo.
        /// </summary>
        public Task Finish()
        {
            if (_updateLoop == null) return Task.CompletedTask;
            // The loop notices this only after its current delay, so the returned task can take up
            // to one UpdateDelay to finish.
            _isStopping = true;
            return RestoreAfterUpdateLoop();
        }

        private async Task RestoreAfterUpdateLoop()
        {
            // Waiting for the loop first guarantees that no later Move overwrites the restored
            // pose.
            await _updateLoop;
            SetVisionRestricted(false);
            // Discards every flying offset by reloading the saved chaperone data into the working
            // copy; committing to Temp then puts it in use without saving anything.
            OpenVR.ChaperoneSetup.RevertWorkingCopy();
            OpenVR.ChaperoneSetup.CommitWorkingCopy(EChaperoneConfigFile.Temp);
        }

        private async Task RunUpdateLoop()
        {
            // Leaves Start's thread first, so Start returns at once even when UpdateDelay is 0.
            await Task.Yield();
            while (true)
            {
                // Re-read every iteration so that a new configuration's delay applies after the
                // current wait.
                await Task.Delay(TimeSpan.FromMilliseconds(_configuration.UpdateDelay));
                // Checked after the wait so that a stop requested during it skips the tick.
                if (_isStopping) return;
                Update(_configuration);
            }
        }

        private void Update(Configuration configuration)
        {
            var now = _clock.Elapsed;
            // Real elapsed time rather than UpdateDelay, so the distance stays correct when ticks
            // run late: at 2 m/s and 0.05 s between ticks the move is 0.1 m.
            var seconds = (now - _lastTickTime).TotalSeconds;
            _lastTickTime = now;

            // Fresh each tick, so an absent controller reads as all-zero: no buttons pressed and
            // no touch.
            var states = new VRControllerState_t[ControllerRoles.Length];
            var poses = new TrackedDevicePose_t[ControllerRoles.Length];
            var isFlyButtonPressed = new bool[ControllerRoles.Length];
            var flyButtonWentDown = new bool[ControllerRoles.Length];
            for (var i = 0; i < ControllerRoles.Length; i++)
            {
                var index = OpenVR.System.GetTrackedDeviceIndexForControllerRole(ControllerRoles[i]);
                // With no device for the role the defaults stay, so its fly button reads as
                // released and its edge tracking resets.
                if (index != OpenVR.k_unTrackedDeviceIndexInvalid)
                {
                    OpenVR.System.GetControllerStateWithPose(ETrackingUniverseOrigin.TrackingUniverseStanding, index, ref states[i], (uint)Marshal.SizeOf(typeof(VRControllerState_t)), ref poses[i]);
                }
                // Edge detection: went down means pressed now but not on the previous tick.
                isFlyButtonPressed[i] = IsSet(states[i].ulButtonPressed, configuration.FlyButtonId);
                flyButtonWentDown[i] = isFlyButtonPressed[i] && !_wasFlyButtonPressed[i];
                _wasFlyButtonPressed[i] = isFlyButtonPressed[i];
            }

            if (_state == FlyState.Idle)
            {
                // The first controller whose fly button goes down engages; the other one is ignored
                // until flying ends.
                _flyingController = Array.IndexOf(flyButtonWentDown, true);
                if (_flyingController >= 0)
                {
                    // Hold mode flies from the press itself, while toggle mode waits for the
                    // release.
                    if (configuration.HoldToFly) BeginFlying(configuration, poses[_flyingController]);
                    else _state = FlyState.AwaitingRelease;
                }
            }
            else if (_state == FlyState.AwaitingRelease)
            {
                if (!isFlyButtonPressed[_flyingController]) BeginFlying(configuration, poses[_flyingController]);
            }
            else if (_state == FlyState.Flying)
            {
                // Hold mode stops on release; toggle mode stops on a fresh press of the same
                // controller's fly button.
                if (configuration.HoldToFly ? !isFlyButtonPressed[_flyingController] : flyButtonWentDown[_flyingController])
                {
                    _slowDownStartTime = now;
                    // Hold mode and quick return stop dead; otherwise flying fades out. A press
                    // during SlowingDown is ignored until the state is back to Idle.
                    _state = configuration.HoldToFly || configuration.EnableQuickReturn ? FlyState.Idle : FlyState.SlowingDown;
                }
            }
            else if (now - _slowDownStartTime >= TimeSpan.FromSeconds(1))
            {
                _state = FlyState.Idle;
            }

            var speed = 0.0;
            if (_state == FlyState.Flying || _state == FlyState.SlowingDown)
            {
                var state = states[_flyingController];
                // Steering uses the configured axes only; BeginFlying alone always sets both.
                if (IsControlButtonHeld(configuration, state)) SetDirection(configuration, poses[_flyingController], configuration.UseXAxis, configuration.UseYAxis);
                speed = GetSpeed(configuration, state);
                // The factor stays above 0, since the state turns Idle at the top of the tick once
                // a full second has passed: 0.25 s after the press, speed is 75 % of the touchpad
                // speed.
                if (_state == FlyState.SlowingDown) speed *= 1 - (now - _slowDownStartTime).TotalSeconds;
            }

            // Skipping zero speed avoids committing an unchanged pose every tick.
            if (speed > 0) Move(speed * seconds);
            // Restriction follows movement, so a touch-free tick while flying clears it.
            SetVisionRestricted(configuration.RestrictVision && speed > 0);
        }

        private void BeginFlying(Configuration configuration, TrackedDevicePose_t pose)
        {
            _state = FlyState.Flying;
            // Cleared so that ZeroPosition.Start uses the first touch of this flight, not of an
            // earlier one.
            _startPoint = null;
            SetDirection(configuration, pose, true, true);
        }

        private static bool IsSet(ulong buttons, EVRButtonId id)
        {
            // The ulong shift is needed because Axis0 is bit 32, beyond an int mask.
            return (buttons & (1UL << (int)id)) != 0;
        }

        private static bool IsControlButtonHeld(Configuration configuration, VRControllerState_t state)
        {
            var id = configuration.ControlButtonId;
            if (IsSet(state.ulButtonPressed, id)) return true;
            // Touching the touchpad counts as holding it, unless a start must be a press.
            return configuration.ControlButton == ControllerButton.Touchpad && !configuration.DelayTouchpadStart && IsSet(state.ulButtonTouched, id);
        }

        private void SetDirection(Configuration configuration, TrackedDevicePose_t pose, bool setYaw, bool setPitch)
        {
            // The controller points along the -Z axis of its pose.
            var matrix = pose.mDeviceToAbsoluteTracking;
            // The third column of the rotation is the controller's +Z axis, so its negation is the
            // pointing direction.
            double x = -matrix.m2, y = -matrix.m6, z = -matrix.m10;
            // Pointing along +X gives x = 1 and z = 0, so the yaw is π/2 and Move then gives dx =
            // distance.
            if (setYaw) _yaw = Math.Atan2(x, -z);
            // Elevation above the horizontal plane: the test pose pointing (0, c, -c) gives
            // atan2(c, c) = π/4.
            if (setPitch) _pitch = Math.Atan2(y, Math.Sqrt(x * x + z * z));
            // The limit is applied whenever both axes are in use, even on a call that changed only
            // the yaw.
            if (configuration.UseXAxis && configuration.UseYAxis) _pitch = LimitPitch(configuration.PossibleFlyDirections, _pitch);
        }

        private static double LimitPitch(FlyDirections flyDirections, double pitch)
        {
            // A level pitch of 0 counts as upward.
            var vertical = pitch >= 0 ? Math.PI / 2 : -Math.PI / 2;
            switch (flyDirections)
            {
                case FlyDirections.Horizontal:
                    return 0;

                case FlyDirections.Vertical:
                    return vertical;

                case FlyDirections.Snap:
                    // Snaps to level below 45 degrees, otherwise straight up or down: 0.9 rad
                    // becomes π/2.
                    return Math.Abs(pitch) < Math.PI / 4 ? 0 : vertical;

                case FlyDirections.All:
                    return pitch;

                default:
                    throw UnexpectedValueException.New(flyDirections);
            }
        }

        /// <summary>
        /// Metres per second from the touch point's distance to the zero point, 0 while the
        /// touchpad is not touched.
        /// </summary>
        private double GetSpeed(Configuration configuration, VRControllerState_t state)
        {
            // No touch means no speed, and _startPoint is left as it is.
            if (!IsSet(state.ulButtonTouched, EVRButtonId.k_EButton_Axis0)) return 0;
            var point = (state.rAxis0.x, state.rAxis0.y);
            if (_startPoint == null) _startPoint = point;
            var zero = GetZeroPoint(configuration.ZeroPosition);
            // The far edge of the touchpad, seen from the zero point, gives 1.
            var deflection = Math.Min(1, Length(point.x - zero.x, point.y - zero.y) / (1 + Length(zero.x, zero.y)));
            // Parabolic squares the deflection: 0.5 with a MaxSpeed of 10 gives 2.5 m/s instead of
            // 5.
            return configuration.MaxSpeed * (configuration.ParabolicSpeed ? deflection * deflection : deflection);
        }

        private (float x, float y) GetZeroPoint(ZeroPosition zeroPosition)
        {
            switch (zeroPosition)
            {
                case ZeroPosition.Center:
                    return (0, 0);

                case ZeroPosition.Top:
                    return (0, 1);

                case ZeroPosition.Bottom:
                    return (0, -1);

                case ZeroPosition.Left:
                    return (-1, 0);

                case ZeroPosition.Right:
                    return (1, 0);

                case ZeroPosition.Start:
                    // Always set by GetSpeed just before this call, since that runs only while the
                    // touchpad is touched.
                    return _startPoint.Value;

                default:
                    throw UnexpectedValueException.New(zeroPosition);
            }
        }

        private static double Length(double x, double y)
        {
            return Math.Sqrt(x * x + y * y);
        }

        /// <summary>
        /// Moves the player the given distance along the flying direction in standing space.
        /// </summary>
        private void Move(double distance)
        {
            // A unit direction built from yaw and pitch, scaled to the distance in standing space.
            var dx = Math.Sin(_yaw) * Math.Cos(_pitch) * distance;
            var dy = Math.Sin(_pitch) * distance;
            var dz = -Math.Cos(_yaw) * Math.Cos(_pitch) * distance;
            var pose = default(HmdMatrix34_t);
            OpenVR.ChaperoneSetup.GetWorkingStandingZeroPoseToRawTrackingPose(ref pose);
            // The pose maps standing space to raw tracking, so subtracting the rotated offset from
            // the translation moves the player's standing position by +d. With an identity
            // rotation, flying 0.1 m along -Z adds 0.1 to m11.
            pose.m3 -= (float)(pose.m0 * dx + pose.m1 * dy + pose.m2 * dz);
            pose.m7 -= (float)(pose.m4 * dx + pose.m5 * dy + pose.m6 * dz);
            pose.m11 -= (float)(pose.m8 * dx + pose.m9 * dy + pose.m10 * dz);
            OpenVR.ChaperoneSetup.SetWorkingStandingZeroPoseToRawTrackingPose(ref pose);
            // Temp makes the pose live without saving it, which lets Finish revert it.
            OpenVR.ChaperoneSetup.CommitWorkingCopy(EChaperoneConfigFile.Temp);
        }

        private void SetVisionRestricted(bool isRestricted)
        {
            if (isRestricted == _isVisionRestricted) return;
            _isVisionRestricted = isRestricted;
            // Fades to black at 60 % opacity over 0.2 s, or back to clear.
            OpenVR.Compositor.FadeToColor(0.2f, 0, 0, 0, isRestricted ? 0.6f : 0, false);
        }
    }
}
