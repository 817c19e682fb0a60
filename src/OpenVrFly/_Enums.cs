/*
 * Members take implicit values from 0 in declaration order, e.g. ZeroPosition.Start is 5 and
 * FlyDirections.All is 3.
 */
namespace OpenVrFly
{
    public enum ZeroPosition
    {
        Top,
        Left,
        Right,
        Bottom,
        Center,
        Start
    }

    public enum ControllerButton
    {
        Trigger,
        Menu,
        Touchpad,
        Grip
    }

    public enum FlyDirections
    {
        Horizontal,
        Vertical,
        Snap,
        All
    }
}
