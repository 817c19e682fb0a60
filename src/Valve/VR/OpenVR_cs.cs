using System;

using pch_Text_t=System.String;
using nint=System.IntPtr;

using nuint=System.IntPtr;
using VR_IVRDriverInput_FnTable=System.IntPtr;
using VR_IVRIOBuffer_FnTable=System.IntPtr;
using VRInitError=Valve.VR.EVRInitError;
namespace Valve.VR
{
	public enum ETrackedControllerRole
	{
		/// <summary>
		/// Values match the native runtime's numbering and must not be renumbered.
		/// </summary>
		Invalid = 0,
		LeftHand = 1,
		RightHand = 2,
	}

	public enum ETrackedDeviceClass
	{
		Invalid = 0,
		HMD = 1,
		Controller = 2,
		GenericTracker = 3,
		TrackingReference = 4,
		DisplayRedirect = 5,
	}
}

namespace Valve.VR
{
	/// <summary>
	/// Overlay control settings
	/// </summary>
	public enum EOverlayDirection
	{
		/// <summary>
		/// Count is the number of directions, not a direction itself.
		/// </summary>
		Up = 0,
		Down = 1,
		Left = 2,
		Right = 3,
		Count = 4,
	}

	/// <summary>
	/// Specifies a type of graphics texture (if any) should be set on a tracking reference after it is registered.
	/// </summary>
	public enum ETextureType
	{
		DirectX = 0, // Handle has an ID3D11Texture pointer that can be opened using OpenSharedResource
		OpenGL = 1, // Handle has an OpenGL texture name which can be shared with wglShareLists or EGL's eglShareContexts
		Vulkan = 2, // Handle has a pointer to a VKTextureData_t structure that describes the texture
		IOSurface = 3, // Handle has a macOS IOSurfaceRef that can be passed to Metal's newTextureWithDescriptor:iosurface:plane: or OpenGL's CGLTexImageIOSurface2D to create a texture
		/// <summary>
		/// The handle points to a D3D12TextureData_t, defined below.
		/// </summary>
		DirectX12 = 4,
	}
}

namespace Valve.VR
{
	public enum EGamepadTextInputMode
	{
		k_EGamepadTextInputModeNormal = 0,
		k_EGamepadTextInputModePassword = 1,
		k_EGamepadTextInputModeSubmit = 2,
	}

	public enum EGamepadTextInputLineMode
	{
		k_EGamepadTextInputLineModeSingleLine = 0,
		k_EGamepadTextInputLineModeMultipleLines = 1,
	}

	/// <summary>
	/// If the HMD supports stencils, these function calls provide meshes
	/// corresponding to the portion of the HMD's render target that will actually
	/// be end up on screen.
	/// </summary>
	public enum EHiddenAreaMeshType
	{
		k_eHiddenAreaMesh_Standard = 0,
		k_eHiddenAreaMesh_Inverse = 1, // mesh to render into the stencil (or depth) buffer to initialize around the visible area
		k_eHiddenAreaMesh_LineLoop = 2,    // 2d mesh outline of the visible area.  Can be used for debugging.
		/// <summary>
		/// Max marks the end of the range and is not a mesh type.
		/// </summary>
		k_eHiddenAreaMesh_Max = 3,
	}

	/// <summary>
	/// Controls gamma and color processing for an overlay's texture data.
	/// </summary>
	public enum EColorSpace
	{
		Auto = 0, // Assumes 'gamma' for 8-bit per component formats, otherwise 'linear'.  This mirrors the DXGI formats which have _SRGB variants.
		Gamma = 1,  // Texture data can be displayed directly on the display without any conversion (a.k.a. display native format).
		Linear = 2, // Same as gamma but has been converted to a linear representation using DXGI's sRGB conversion algorithm.
	}

	public enum ECollisionBoundsStyle
	{
		COLLISION_BOUNDS_STYLE_BEGINNER = 0,
		COLLISION_BOUNDS_STYLE_INTERMEDIATE = 1,
		COLLISION_BOUNDS_STYLE_SQUARES = 2,
		COLLISION_BOUNDS_STYLE_ADVANCED = 3,
		COLLISION_BOUNDS_STYLE_NONE = 4,
		/// <summary>
		/// COUNT is a range marker, not a bounds style.
		/// </summary>
		COLLISION_BOUNDS_STYLE_COUNT = 5,
	}

	public enum EChaperoneConfigFile
	{
		/// <summary>
		/// Numbering starts at 1, so zero is not a valid config file.
		/// </summary>
		Live = 1,    // The live chaperone config, used by most applications and games
		Temp = 2,    // The temporary chaperone config, used to live-preview collision bounds in room setup
	}

	/// <summary>
	/// Returns information about the device activity level
	/// </summary>
	public enum EDeviceActivityLevel
	{
		/// <summary>
		/// This value is negative, so the enum must stay signed.
		/// </summary>
		k_EDeviceActivityLevel_Unknown = -1,
		k_EDeviceActivityLevel_Idle = 0,
		k_EDeviceActivityLevel_UserInteraction = 1,
		k_EDeviceActivityLevel_UserInteraction_Timeout = 2,
		k_EDeviceActivityLevel_Standby = 3,
	}

	public enum EChaperoneImportFlags
	{
		/// <summary>
		/// This is a bit flag, meant to be combined with other import flags.
		/// </summary>
		EChaperoneImport_BoundsOnly = 0x0001,
	}
}

namespace Valve.VR
{
	public struct COpenVRContext
	{
		/// <summary>
		/// nint is aliased to IntPtr, so each field is pointer-sized. Field order is the native
		/// layout and cannot change.
		/// </summary>
		public nint m_pVRSystem;
		public nint m_pVRChaperone;
		public nint m_pVRChaperoneSetup;
		public nint m_pVRCompositor;
		public nint m_pVROverlay;
		public nint m_pVRResources;
		public nint m_pVRRenderModels;
		public nint m_pVRExtendedDisplay;
		public nint m_pVRSettings;
		public nint m_pVRApplications;
		public nint m_pVRTrackedCamera;
		public nint m_pVRScreenshots;
	}
}

namespace Valve.VR
{
	public struct DistortionCoordinates_t
	{
		/// <summary>
		/// Each 0 and 1 pair is the u and v coordinate for one colour channel.
		/// </summary>
		public float rfRed0;
		public float rfRed1;
		public float rfGreen0;
		public float rfGreen1;
		public float rfBlue0;
		public float rfBlue1;
	}
}

namespace Valve.VR
{
	public struct AppOverrideKeys_t
	{
		public nint pchKey;   // Key, should be a static string as the OpenVR lib does not copy.
		public nint pchValue; // Value, should be a static string as the OpenVR lib does not copy.
	};
	

	public struct CameraVideoStreamFrameHeader_t
	{
		public EVRTrackedCameraFrameType eFrameType;

		/// <summary>
		/// A tightly packed 640 by 480 frame at 3 bytes per pixel is 921,600 bytes.
		/// </summary>
		public uint nWidth;
		public uint nHeight;
		public uint nBytesPerPixel;
		public uint nFrameSequence;

		public TrackedDevicePose_t standingTrackedDevicePose;
	}

	public struct D3D12TextureData_t
	{
		public nint m_pResource;
		public nint m_pCommandQueue;
		/// <summary>
		/// Mask selecting the GPU node on multi-adapter setups.
		/// </summary>
		public uint m_nNodeMask;
	};
}
