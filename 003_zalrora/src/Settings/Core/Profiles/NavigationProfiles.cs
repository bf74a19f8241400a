/*
 * Builds the fixed set of five navigation profiles. Each profile takes its identifier from a
 * ProfileTypes value through ToString, which gives the declared name, so ProfileTypes.EsriStyle
 * becomes "EsriStyle". GetProfiles creates a new array and new profile objects on every call, so
 * no two callers share instances, and changing a profile means editing this code. The list order
 * differs from the enum order: PointerLeft16MiddleInvert is fourth here but last in ProfileTypes.
 * Match a profile by Identifier, not by position or enum ordinal.
 */
using System.Collections.Generic;

namespace zalrora.Settings.Core.Profiles
{
    /// <summary>
    /// Static class with no state, whose only member returns the profiles.
    /// </summary>
    public static class NavigationProfiles
    {
        /// <summary>
        /// Some settings move together across the five entries. Both pan keys are WpfKeys.None and
        /// TertiaryPanMouse is Middle in each entry. WheelZoomKey Ctrl always pairs with
        /// MouseWheelForZoom Ctrl, and None always pairs with Wheel. PanDragModifier is Ctrl
        /// exactly when PrimaryPanMouse is Middle. EsWindowZoomLeft and EsWindowZoomRight are true
        /// exactly where the matching WindowZoom direction is DiagonalRight, in every entry except
        /// PointerLeft16MiddleInvert. That entry is also the only one with SilentWindowZoom false.
        /// Keep these pairings in mind when adding or editing an entry.
        /// </summary>
        public static IReadOnlyList<NavigationProfile> GetProfiles() => new[]
        {
            new NavigationProfile(
                ProfileTypes.PointerRight7ZoomScroll.ToString(),
                "Указатель вправо, +7 для зoom, Scroll Ctrl",
                LeftDrag: PanDirection.None,
                MiddleDrag: MiddleAction.Nothing,
                RightDrag: PanDirection.Right,
                WheelZoomKey: ZoomModifier.Ctrl,
                PrimaryPanMouse: MouseButtons.Left,
                TertiaryPanMouse: MouseButtons.Middle,
                PanDragModifier: DragModifier.None,
                PrimaryPanKey: WpfKeys.None,
                SecondaryPanKey: WpfKeys.None,
                WindowZoomLeft: MouseDragDirection.None,
                WindowZoomRight: MouseDragDirection.DiagonalRight,
                MouseWheelForZoom: MouseZoom.Ctrl,
                SilentWindowZoom: true,
                EsWindowZoomLeft: false,
                EsWindowZoomRight: true
            ),
            new NavigationProfile(
                ProfileTypes.PointerLeft18ScrollZoomMouse.ToString(),
                "Указатель влево, +8 для панорам, Scroll Zoom Mouse",
                LeftDrag: PanDirection.Right,
                MiddleDrag: MiddleAction.Pan,
                RightDrag: PanDirection.None,
                WheelZoomKey: ZoomModifier.None,
                PrimaryPanMouse: MouseButtons.Middle,
                TertiaryPanMouse: MouseButtons.Middle,
                PanDragModifier: DragModifier.Ctrl,
                PrimaryPanKey: WpfKeys.None,
                SecondaryPanKey: WpfKeys.None,
                WindowZoomLeft: MouseDragDirection.DiagonalRight,
                WindowZoomRight: MouseDragDirection.None,
                MouseWheelForZoom: MouseZoom.Wheel,
                SilentWindowZoom: true,
                EsWindowZoomLeft: true,
                EsWindowZoomRight: false
            ),
            new NavigationProfile(
                ProfileTypes.PointerDownEmulateMouse.ToString(),
                "Стрелка вниз, имитация 3D Mouse",
                LeftDrag: PanDirection.Right,
                MiddleDrag: MiddleAction.Pan,
                RightDrag: PanDirection.Right,
                WheelZoomKey: ZoomModifier.Ctrl,
                PrimaryPanMouse: MouseButtons.Middle,
                TertiaryPanMouse: MouseButtons.Middle,
                PanDragModifier: DragModifier.Ctrl,
                PrimaryPanKey: WpfKeys.None,
                SecondaryPanKey: WpfKeys.None,
                WindowZoomLeft: MouseDragDirection.DiagonalRight,
                WindowZoomRight: MouseDragDirection.DiagonalRight,
                MouseWheelForZoom: MouseZoom.Ctrl,
                SilentWindowZoom: true,
                EsWindowZoomLeft: true,
                EsWindowZoomRight: true
            ),
            new NavigationProfile(
                ProfileTypes.PointerLeft16MiddleInvert.ToString(),
                "Указатель влево, +6 Middle Инвертировать Pan и Zoom",
                LeftDrag: PanDirection.None,
                MiddleDrag: MiddleAction.Zoom,
                RightDrag: PanDirection.None,
                WheelZoomKey: ZoomModifier.Ctrl,
                PrimaryPanMouse: MouseButtons.Left,
                TertiaryPanMouse: MouseButtons.Middle,
                PanDragModifier: DragModifier.None,
                PrimaryPanKey: WpfKeys.None,
                SecondaryPanKey: WpfKeys.None,
                WindowZoomLeft: MouseDragDirection.DiagonalRight,
                WindowZoomRight: MouseDragDirection.None,
                MouseWheelForZoom: MouseZoom.Ctrl,
                SilentWindowZoom: false,
                EsWindowZoomLeft: false,
                EsWindowZoomRight: false
            ),
            new NavigationProfile(
                ProfileTypes.EsriStyle.ToString(),
                "ESRI",
                LeftDrag: PanDirection.None,
                MiddleDrag: MiddleAction.Invert,
                RightDrag: PanDirection.None,
                WheelZoomKey: ZoomModifier.None,
                PrimaryPanMouse: MouseButtons.Middle,
                TertiaryPanMouse: MouseButtons.Middle,
                PanDragModifier: DragModifier.Ctrl,
                PrimaryPanKey: WpfKeys.None,
                SecondaryPanKey: WpfKeys.None,
                WindowZoomLeft: MouseDragDirection.None,
                WindowZoomRight: MouseDragDirection.DiagonalRight,
                MouseWheelForZoom: MouseZoom.Wheel,
                SilentWindowZoom: true,
                EsWindowZoomLeft: false,
                EsWindowZoomRight: true
            ),
        };
    }
}
