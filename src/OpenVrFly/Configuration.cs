using System;
using System.Globalization;
using System.IO;
using Valve.VR;

namespace OpenVrFly
{
	public class Configuration
	{
		#region General settings

		/// <summary>
		/// Determines how often the flying effect is applied in milliseconds. If this value is too low, the system could become irresponsive.
		/// </summary>
		public float UpdateDelay = 20F;

		/// <summary>
		/// Determines which controller button should be used to adjust the flying direction
		/// </summary>
		public ControllerButton ControlButton = ControllerButton.Grip;

		/// <summary>
		/// Determines whether the player must hold down the fly button while using the fly button or if he must press it, release it and then start flying
		/// </summary>
		public bool HoldToFly;

		/// <summary>
		/// Determines whether an additional press on the fly button while flying should stop the flying or slow the flying down
		/// </summary>
		public bool EnableQuickReturn = true;

		/// <summary>
		/// Determines which controller button is used to fly.
		/// </summary>
		public ControllerButton FlyButton = ControllerButton.Touchpad;

		#endregion

		#region Fly settings

		/// <summary>
		/// Determines whether the player should be able to change the flying direction on the X-axis (left/right)
		/// </summary>
		public bool UseXAxis = true;

		/// <summary>
		/// Determines whether the player should be able to change the flying direction on the Y-axis (up/down)
		/// </summary>
		public bool UseYAxis = true;

		/// <summary>
		/// Determines whether the flying speed should be parabolic or linear
		/// </summary>
		public bool ParabolicSpeed = true;

		/// <summary>
		/// Determines the maximum flying speed the player can reach
		/// </summary>
		public float MaxSpeed = 30F;

		/// <summary>
		/// Determines where the (0, 0) flying position is
		/// </summary>
		public ZeroPosition ZeroPosition = ZeroPosition.Start;

		/// <summary>
		/// Determines what direction the controller is allowed to move the player if 2 dimensions are enabled, for example this can be used to restrict upwards and downwards movement.
		/// </summary>
		public FlyDirections PossibleFlyDirections = FlyDirections.All;

		/// <summary>
		/// Whether to delay the beginning of the fly effect as long as one touches the touchpad, to avoid moving if the player put its thumb on the touchpad without any intention to move.
		/// Ignored if <see cref="ControlButton"/> is not <see cref="ControllerButton.Touchpad"/>.
		/// </summary>
		public bool DelayTouchpadStart = true;

		public bool UseAcceleration;

		public bool SmoothFlying;

		public bool FixTouchpadStick;

		#endregion

		#region Vision settings

		/// <summary>
		/// Determines whether the vision should be restricted while moving. Some users experience sickness and should enable this option.
		/// </summary>
		public bool RestrictVision;

		#endregion

		/// <summary>
		/// Computed on each read, so a changed ControlButton takes effect immediately.
		/// </summary>
		public EVRButtonId ControlButtonId => GetButtonId(ControlButton);

		public EVRButtonId FlyButtonId => GetButtonId(FlyButton);

		/// <summary>
		/// Reads the whole file at once; the first bad line throws InvalidConfigurationException
		/// and no partial configuration is returned.
		/// </summary>
		public static Configuration LoadConfiguration(string filePath)
		{
			var configuration = new Configuration();
			foreach (var rawLine in File.ReadAllLines(filePath))
			{
				// Blank lines and lines starting with '#' are skipped; a '#' after leading
				// whitespace is not a comment and must contain a colon.
				if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith("#")) continue;
				// Only the first colon splits the line, so a value may itself contain colons.
				var colonIndex = rawLine.IndexOf(':');
				if (colonIndex < 0) throw new InvalidConfigurationException($"Invalid line: {rawLine}");
				var property = rawLine.Substring(0, colonIndex).Trim();
				var value = rawLine.Substring(colonIndex + 1).Trim();
				// Properties are applied in file order, so a name repeated later overrides the
				// earlier value; names not present keep their field defaults.
				configuration.SetProperty(property, value);
			}
			return configuration;
		}

		public void SetProperty(string property, string value)
		{
			// Names are matched case-sensitively and must equal the field name exactly;
			// UseAcceleration, SmoothFlying, FixTouchpadStick and DelayTouchpadStart have no case
			// here, so a line naming them throws like any unknown name.
			switch (property)
			{
				case "UpdateDelay":
					UpdateDelay = ParseFloat(property, value, false);
					break;

				case "ControlButton":
					ControlButton = ParseControllerButton(property, value, false);
					break;

				case "HoldToFly":
					HoldToFly = ParseBool(property, value);
					break;

				case "EnableQuickReturn":
					EnableQuickReturn = ParseBool(property, value);
					break;

				case "FlyButton":
					FlyButton = ParseControllerButton(property, value, true);
					break;

				case "UseXAxis":
					UseXAxis = ParseBool(property, value);
					break;

				case "UseYAxis":
					UseYAxis = ParseBool(property, value);
					break;

				case "ParabolicSpeed":
					ParabolicSpeed = ParseBool(property, value);
					break;

				case "MaxSpeed":
					MaxSpeed = ParseFloat(property, value, false);
					break;

				case "ZeroPosition":
					ZeroPosition = ParseZeroPosition(property, value);
					break;

				case "PossibleFlyDirections":
					PossibleFlyDirections = ParseFlyDirections(property, value);
					break;

				case "RestrictVision":
					RestrictVision = ParseBool(property, value);
					break;

				default:
					throw new InvalidConfigurationException($"Invalid property: {property}");
			}
		}

		private static bool ParseBool(string property, string value)
		{
			// Only the lowercase words are accepted; "True" or "1" throw.
			if (value == "true") return true;
			if (value == "false") return false;
			throw NewInvalidValueException(property, value);
		}

		private static float ParseFloat(string property, string value, bool canBeNegative)
		{
			// Parsing uses the invariant culture, so "1.5" means the same on every machine.
			if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsedValue)) throw NewInvalidValueException(property, value);
			// Zero is allowed, so UpdateDelay and MaxSpeed may be 0.
			if (!canBeNegative && parsedValue < 0) throw NewInvalidValueException(property, value);
			return parsedValue;
		}

		private static ControllerButton ParseControllerButton(string property, string value, bool isFlyButton)
		{
			// Enum.TryParse also accepts numeric strings such as "7" that match no named member;
			// such a value is only caught later, when GetButtonId throws for it.
			if (!Enum.TryParse(value, out ControllerButton button)) throw NewInvalidValueException(property, value);
			// Only Touchpad and Grip are accepted as the fly button; Trigger and Menu parse as
			// valid enum names but are still rejected here, while ControlButton accepts all four.
			if (isFlyButton && button != ControllerButton.Touchpad && button != ControllerButton.Grip) throw NewInvalidValueException(property, value);
			return button;
		}

		private static ZeroPosition ParseZeroPosition(string property, string value)
		{
			if (!Enum.TryParse(value, out ZeroPosition zeroPosition)) throw NewInvalidValueException(property, value);
			return zeroPosition;
		}

		private static FlyDirections ParseFlyDirections(string property, string value)
		{
			// Because Enum.TryParse accepts comma-separated names and numbers, combined or unnamed
			// FlyDirections values pass through unchecked.
			if (!Enum.TryParse(value, out FlyDirections flyDirections)) throw NewInvalidValueException(property, value);
			return flyDirections;
		}

		/// <summary>
		/// Maps the config button to its OpenVR id; the touchpad is axis 0 and the trigger is axis
		/// 1.
		/// </summary>
		private static EVRButtonId GetButtonId(ControllerButton button)
		{
			switch (button)
			{
				case ControllerButton.Trigger:
					return EVRButtonId.k_EButton_Axis1;

				case ControllerButton.Menu:
					return EVRButtonId.k_EButton_ApplicationMenu;

				case ControllerButton.Touchpad:
					return EVRButtonId.k_EButton_Axis0;

				case ControllerButton.Grip:
					return EVRButtonId.k_EButton_Grip;

				default:
					throw UnexpectedValueException.New(button);
			}
		}

		private static InvalidConfigurationException NewInvalidValueException(string property, string value)
		{
			return new InvalidConfigurationException($"Invalid value for property {property}: {value}");
		}
	}
}
