/*
 * Names the five built-in navigation profiles, and each name becomes a profile identifier.
 */
namespace zalrora.Settings.Core.Profiles;

public enum ProfileTypes
{
    PointerRight7ZoomScroll,
    PointerLeft18ScrollZoomMouse,
    PointerDownEmulateMouse,
    EsriStyle,
    PointerLeft16MiddleInvert,
}
