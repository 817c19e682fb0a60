// Stand-in for SteamVR: the members of Valve's C# binding (openvr_api.cs) that OpenVR Fly calls,
// under the binding's names, together with a plain runtime behind them, so that the program builds
// and runs where there is no SteamVR, headset or controller. The headset is device 0, the left-hand
// controller device 1 and the right-hand one device 2; a test or a try presses, touches and points
// the controllers through CVRSystem's public arrays. On a real machine this file is replaced by
// Valve's openvr_api.cs and the native openvr_api library.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Valve.VR
{
	public enum EVRInitError
	{
		None = 0,
	}

	public enum EVRApplicationType
	{
		VRApplication_Overlay = 2,
		VRApplication_Utility = 4,
	}

	public enum EVRApplicationError
	{
		None = 0,
		NoManifest = 101,
		UnknownApplication = 104,
		InvalidManifest = 107,
	}

	public enum EVROverlayError
	{
		None = 0,
	}

	public enum EVRButtonId
	{
		k_EButton_ApplicationMenu = 1,
		k_EButton_Grip = 2,
		k_EButton_Axis0 = 32,
		k_EButton_Axis1 = 33,
	}

	public enum EVRTrackedCameraFrameType
	{
		Distorted = 0,
		Undistorted = 1,
		MaximumUndistorted = 2,
	}

	public enum ETrackingUniverseOrigin
	{
		TrackingUniverseSeated = 0,
		TrackingUniverseStanding = 1,
		TrackingUniverseRawAndUncalibrated = 2,
	}

	public enum ETrackingResult
	{
		Uninitialized = 1,
		Running_OK = 200,
	}

	/// <summary>
	/// Row-major 3x4: m0..m2, m4..m6 and m8..m10 are the rotation, m3, m7 and m11 the translation.
	/// </summary>
	public struct HmdMatrix34_t
	{
		public float m0, m1, m2, m3, m4, m5, m6, m7, m8, m9, m10, m11;
	}

	public struct HmdVector3_t
	{
		public float v0, v1, v2;
	}

	public struct TrackedDevicePose_t
	{
		public HmdMatrix34_t mDeviceToAbsoluteTracking;
		public HmdVector3_t vVelocity;
		public HmdVector3_t vAngularVelocity;
		public ETrackingResult eTrackingResult;
		public bool bPoseIsValid;
		public bool bDeviceIsConnected;
	}

	public struct VRControllerAxis_t
	{
		public float x, y;
	}

	public struct VRControllerState_t
	{
		public uint unPacketNum;
		public ulong ulButtonPressed;
		public ulong ulButtonTouched;
		public VRControllerAxis_t rAxis0, rAxis1, rAxis2, rAxis3, rAxis4;
	}

	public class OpenVR
	{
		public const uint k_unTrackedDeviceIndexInvalid = 0xFFFFFFFF;

		internal static readonly HmdMatrix34_t Identity = new HmdMatrix34_t { m0 = 1, m5 = 1, m10 = 1 };

		public static CVRSystem System { get; } = new CVRSystem();
		public static CVRChaperoneSetup ChaperoneSetup { get; } = new CVRChaperoneSetup();
		public static CVRApplications Applications { get; } = new CVRApplications();
		public static CVROverlay Overlay { get; } = new CVROverlay();
		public static CVRCompositor Compositor { get; } = new CVRCompositor();

		public static CVRSystem Init(ref EVRInitError peError, EVRApplicationType eApplicationType)
		{
			peError = EVRInitError.None;
			return System;
		}
	}

	public class CVRSystem
	{
		/// <summary>
		/// Indexed by device; only 1 and 2, the controllers, are read.
		/// </summary>
		public readonly VRControllerState_t[] ControllerStates = new VRControllerState_t[3];
		public readonly TrackedDevicePose_t[] ControllerPoses = Enumerable.Repeat(new TrackedDevicePose_t { mDeviceToAbsoluteTracking = OpenVR.Identity, eTrackingResult = ETrackingResult.Running_OK, bPoseIsValid = true, bDeviceIsConnected = true }, 3).ToArray();

		public uint GetTrackedDeviceIndexForControllerRole(ETrackedControllerRole unDeviceType)
		{
			// LeftHand is 1 and RightHand 2, the devices that hold those controllers.
			return unDeviceType == ETrackedControllerRole.Invalid ? OpenVR.k_unTrackedDeviceIndexInvalid : (uint)unDeviceType;
		}

		public bool GetControllerStateWithPose(ETrackingUniverseOrigin eOrigin, uint unControllerDeviceIndex, ref VRControllerState_t pControllerState, uint unControllerStateSize, ref TrackedDevicePose_t pTrackedDevicePose)
		{
			if (unControllerDeviceIndex != 1 && unControllerDeviceIndex != 2) return false;
			pControllerState = ControllerStates[unControllerDeviceIndex];
			pTrackedDevicePose = ControllerPoses[unControllerDeviceIndex];
			return true;
		}
	}

	public class CVRChaperoneSetup
	{
		private readonly object _lock = new object();
		private HmdMatrix34_t _saved = OpenVR.Identity;
		private HmdMatrix34_t _working = OpenVR.Identity;
		private HmdMatrix34_t _inUse = OpenVR.Identity;

		/// <summary>
		/// The standing zero pose that the headset now places the play space at.
		/// </summary>
		public HmdMatrix34_t InUse { get { lock (_lock) { return _inUse; } } }

		public void RevertWorkingCopy()
		{
			lock (_lock) { _working = _saved; }
		}

		public bool CommitWorkingCopy(EChaperoneConfigFile configFile)
		{
			lock (_lock)
			{
				if (configFile == EChaperoneConfigFile.Live) _saved = _working;
				_inUse = _working;
			}
			return true;
		}

		public bool GetWorkingStandingZeroPoseToRawTrackingPose(ref HmdMatrix34_t pmatStandingZeroPoseToRawTrackingPose)
		{
			lock (_lock) { pmatStandingZeroPoseToRawTrackingPose = _working; }
			return true;
		}

		public void SetWorkingStandingZeroPoseToRawTrackingPose(ref HmdMatrix34_t pMatStandingZeroPoseToRawTrackingPose)
		{
			lock (_lock) { _working = pMatStandingZeroPoseToRawTrackingPose; }
		}
	}

	public class CVRApplications
	{
		/// <summary>
		/// One line per registered manifest: its full path, its app key and whether it starts with
		/// SteamVR. A file, so that -install and a later -uninstall see the same registrations.
		/// </summary>
		private static readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "openvr-stand-in-applications.txt");

		public EVRApplicationError AddApplicationManifest(string pchApplicationManifestFullPath, bool bTemporary)
		{
			if (!File.Exists(pchApplicationManifestFullPath)) return EVRApplicationError.NoManifest;
			var appKey = Regex.Match(File.ReadAllText(pchApplicationManifestFullPath), "\"app_key\"\\s*:\\s*\"([^\"]+)\"");
			if (!appKey.Success) return EVRApplicationError.InvalidManifest;
			var registrations = ReadRegistrations();
			registrations.RemoveAll(r => r[0] == pchApplicationManifestFullPath);
			registrations.Add(new[] { pchApplicationManifestFullPath, appKey.Groups[1].Value, false.ToString() });
			WriteRegistrations(registrations);
			return EVRApplicationError.None;
		}

		public EVRApplicationError SetApplicationAutoLaunch(string pchAppKey, bool bAutoLaunch)
		{
			var registrations = ReadRegistrations();
			var registration = registrations.FirstOrDefault(r => r[1] == pchAppKey);
			if (registration == null) return EVRApplicationError.UnknownApplication;
			registration[2] = bAutoLaunch.ToString();
			WriteRegistrations(registrations);
			return EVRApplicationError.None;
		}

		public bool GetApplicationAutoLaunch(string pchAppKey)
		{
			return ReadRegistrations().Any(r => r[1] == pchAppKey && r[2] == true.ToString());
		}

		public EVRApplicationError RemoveApplicationManifest(string pchApplicationManifestFullPath)
		{
			var registrations = ReadRegistrations();
			if (registrations.RemoveAll(r => r[0] == pchApplicationManifestFullPath) == 0) return EVRApplicationError.UnknownApplication;
			WriteRegistrations(registrations);
			return EVRApplicationError.None;
		}

		private static List<string[]> ReadRegistrations()
		{
			if (!File.Exists(RegistryPath)) return new List<string[]>();
			return File.ReadAllLines(RegistryPath).Select(line => line.Split('\t')).ToList();
		}

		private static void WriteRegistrations(List<string[]> registrations)
		{
			File.WriteAllLines(RegistryPath, registrations.Select(r => string.Join("\t", r)));
		}
	}

	public class CVROverlay
	{
		private ulong _lastHandle;

		public EVROverlayError CreateDashboardOverlay(string pchOverlayKey, string pchOverlayFriendlyName, ref ulong pMainHandle, ref ulong pThumbnailHandle)
		{
			pMainHandle = ++_lastHandle;
			pThumbnailHandle = ++_lastHandle;
			return EVROverlayError.None;
		}
	}

	public class CVRCompositor
	{
		/// <summary>
		/// The colour that the headset now lays over the scene; an alpha of 0 is a clear view.
		/// </summary>
		public float Red, Green, Blue, Alpha;

		public void FadeToColor(float fSeconds, float fRed, float fGreen, float fBlue, float fAlpha, bool bBackground)
		{
			Red = fRed;
			Green = fGreen;
			Blue = fBlue;
			Alpha = fAlpha;
		}
	}
}
