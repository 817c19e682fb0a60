/*
 * Drives a real Fly through the OpenVR classes: each test sets the right controller's state and
 * pose in CVRSystem's arrays, sleeps while the update loop ticks, then reads the working standing
 * zero pose and the compositor's alpha. Dispose finishes the fly, which restores the pose, and
 * resets device 2, so every test starts from the identity. The assertions depend on ticks
 * happening during the sleeps.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Valve.VR;
using Xunit;

namespace OpenVrFly.Tests
{
    /// <summary>
    /// Flies with the stand-in's right-hand controller (device 2), which starts pointing along -Z,
    /// so that flying forward makes the working zero pose's m11 grow.
    /// </summary>
    public class FlyTests : IDisposable
    {
        /// <summary>
        /// The same bit masks that Fly.IsSet tests.
        /// </summary>
        private const ulong Touchpad = 1UL << (int)EVRButtonId.k_EButton_Axis0;
        private const ulong Grip = 1UL << (int)EVRButtonId.k_EButton_Grip;
        private static readonly HmdMatrix34_t Identity = new HmdMatrix34_t { m0 = 1, m5 = 1, m10 = 1 };

        private readonly Fly _fly = new Fly();
        private readonly CVRSystem _system;

        public FlyTests()
        {
            var error = EVRInitError.None;
            // Init returns the shared System, so these arrays are the ones Fly reads.
            _system = OpenVR.Init(ref error, EVRApplicationType.VRApplication_Overlay);
        }

        public void Dispose()
        {
            // Finish goes first so that no tick runs after the controller has been reset.
            _fly.Finish().Wait();
            _system.ControllerStates[2] = default(VRControllerState_t);
            _system.ControllerPoses[2].mDeviceToAbsoluteTracking = Identity;
        }

        private void Configure(params string[] settings)
        {
            _fly.SetConfiguration(Configuration.LoadConfiguration(ConfigurationTests.WriteFile(settings)));
        }

        private void Start(params string[] settings)
        {
            Configure(settings);
            _fly.Start();
        }

        /// <summary>
        /// Presses and touches the right controller's touchpad at (0, y), then lets a few ticks pass.
        /// </summary>
        private void Thumb(bool pressed, bool touched, float y = 1, ulong otherButtons = 0)
        {
            // The default y of 1 is the touchpad's top edge, which is full deflection with a
            // centre zero.
            _system.ControllerStates[2] = new VRControllerState_t { ulButtonPressed = (pressed ? Touchpad : 0) | otherButtons, ulButtonTouched = touched ? Touchpad : 0, rAxis0 = new VRControllerAxis_t { y = y } };
            Thread.Sleep(300);
        }

        private static HmdMatrix34_t Pose()
        {
            var pose = default(HmdMatrix34_t);
            OpenVR.ChaperoneSetup.GetWorkingStandingZeroPoseToRawTrackingPose(ref pose);
            return pose;
        }

        /// <summary>
        /// True when the working pose did not change over 200 ms.
        /// </summary>
        private static bool IsStill()
        {
            var before = Pose();
            Thread.Sleep(200);
            return before.Equals(Pose());
        }

        [Fact]
        public async Task HoldToFlyMovesWhileHeldAndFinishPutsThePlaySpaceBack()
        {
            Start("HoldToFly: true", "ZeroPosition: Center", "RestrictVision: true");

            // Pressing in hold mode flies forward at once and restricts vision to 0.6 alpha.
            Thumb(pressed: true, touched: true);
            Assert.True(Pose().m11 > 0);
            Assert.Equal(0.6f, OpenVR.Compositor.Alpha);

            Thumb(pressed: false, touched: false);
            Assert.True(IsStill());
            Assert.Equal(0, OpenVR.Compositor.Alpha);

            await _fly.Finish();
            Assert.Equal(Identity, Pose());
            Assert.Equal(Identity, OpenVR.ChaperoneSetup.InUse);
        }

        [Fact]
        public void PressReleaseFliesAndTheNextPressStopsAtOnceOrSlowsDown()
        {
            Start("ZeroPosition: Center");

            Thumb(pressed: true, touched: true);
            // A toggle-mode press alone only awaits release.
            Assert.Equal(0, Pose().m11);
            // The release starts flying, and the kept touch gives it speed.
            Thumb(pressed: false, touched: true);
            Assert.True(Pose().m11 > 0);
            // Quick return is on by default, so the next press stops at once.
            Thumb(pressed: true, touched: true);
            Assert.True(IsStill());

            Configure("ZeroPosition: Center", "EnableQuickReturn: false");
            // Release, press, release and press: Idle, AwaitingRelease, Flying and then
            // SlowingDown.
            Thumb(pressed: false, touched: true);
            Thumb(pressed: true, touched: true);
            Thumb(pressed: false, touched: true);
            Thumb(pressed: true, touched: true);
            // Still moving during the one-second fade, and still afterwards.
            Assert.False(IsStill());
            Thread.Sleep(1000);
            Assert.True(IsStill());
        }

        [Fact]
        public void FlyDirectionsLimitThePitchAndTheControlButtonSteers()
        {
            // Pointing 45 degrees up.
            var c = (float)Math.Cos(Math.PI / 4);
            // The third column (0, -c, c) makes the controller point (0, c, -c): forward and 45
            // degrees up.
            _system.ControllerPoses[2].mDeviceToAbsoluteTracking = new HmdMatrix34_t { m0 = 1, m5 = c, m6 = -c, m9 = c, m10 = c };
            Start("HoldToFly: true", "ZeroPosition: Center", "PossibleFlyDirections: Horizontal");
            Thumb(pressed: true, touched: true);
            Assert.True(Pose().m11 > 0);
            // Horizontal forces pitch to 0, so height never changes.
            Assert.Equal(0, Pose().m7);

            Thumb(pressed: false, touched: false);
            Configure("HoldToFly: true", "ZeroPosition: Center");
            Thumb(pressed: true, touched: true);
            // The default directions keep the climb, and climbing subtracts from m7.
            Assert.True(Pose().m7 < 0);

            // Holding the grip while pointing level steers the flight level.
            _system.ControllerPoses[2].mDeviceToAbsoluteTracking = Identity;
            // Holding grip re-reads the now level pose each tick, so pitch becomes 0 while forward
            // motion continues.
            Thumb(pressed: true, touched: true, otherButtons: Grip);
            var climbed = Pose();
            Thread.Sleep(200);
            // Three decimals allow for float rounding.
            Assert.Equal(climbed.m7, Pose().m7, 3);
            Assert.True(Pose().m11 > climbed.m11);
        }

        [Theory]
        [InlineData("true", 0.15, 0.35)]
        [InlineData("false", 0.38, 0.65)]
        public void HalfDeflectionFliesAQuarterOfMaxSpeedWhenParabolicElseAHalf(string parabolicSpeed, double least, double most)
        {
            // A touch at y 0.5 is half deflection: 2.5 m/s parabolic or 5 m/s linear with a
            // MaxSpeed of 10. The ranges are wide to absorb timing.
            Start("HoldToFly: true", "ZeroPosition: Center", "MaxSpeed: 10", "ParabolicSpeed: " + parabolicSpeed);
            Thumb(pressed: true, touched: true, y: 0.5f);

            var from = Pose().m11;
            var clock = Stopwatch.StartNew();
            Thread.Sleep(1000);
            // Distance flown as a share of what MaxSpeed would cover in the same time.
            var share = (Pose().m11 - from) / (10 * clock.Elapsed.TotalSeconds);

            Assert.InRange(share, least, most);
        }
    }
}
