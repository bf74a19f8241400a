/*
 * Immutable record of one navigation setup: an identifier, a description, and fifteen mouse, key,
 * pan and zoom settings. All of these are set once by the constructor and exposed through get-only
 * properties, so a profile cannot change after it is created.
 */
using zalrora.Settings.Core;
using zalrora.Settings.Core.Profiles;
using System.Runtime.CompilerServices;

namespace zalrora.Settings.Core.Profiles
{
    public sealed class NavigationProfile
    {
        /// <summary>
        /// In the profiles that NavigationProfiles builds, this holds the name of a ProfileTypes
        /// value, such as "EsriStyle".
        /// </summary>
        public string Identifier { get; }
        public string Description { get; }


        public PanDirection LeftDrag { get; }
        public MiddleAction MiddleDrag { get; }
        public PanDirection RightDrag { get; }
        public ZoomModifier WheelZoomKey { get; }
        public MouseButtons PrimaryPanMouse { get; }
        public MouseButtons TertiaryPanMouse { get; }
        public DragModifier PanDragModifier { get; }
        public WpfKeys PrimaryPanKey { get; }
        public WpfKeys SecondaryPanKey { get; }
        public MouseDragDirection WindowZoomLeft { get; }
        public MouseDragDirection WindowZoomRight { get; }
        public MouseZoom MouseWheelForZoom { get; }
        public bool SilentWindowZoom { get; }
        public bool EsWindowZoomLeft { get; }
        public bool EsWindowZoomRight { get; }

        /// <summary>
        /// Every value is stored as given, with no checks, so null strings are kept as they are.
        /// The shown callers pass named arguments, which keeps the many same-typed values, such as
        /// the three trailing booleans, from being swapped.
        /// </summary>
        public NavigationProfile(
            string identifier,
            string description,
            PanDirection LeftDrag,
            MiddleAction MiddleDrag,
            PanDirection RightDrag,
            ZoomModifier WheelZoomKey,
            MouseButtons PrimaryPanMouse,
            MouseButtons TertiaryPanMouse,
            DragModifier PanDragModifier,
            WpfKeys PrimaryPanKey,
            WpfKeys SecondaryPanKey,
            MouseDragDirection WindowZoomLeft,
            MouseDragDirection WindowZoomRight,
            MouseZoom MouseWheelForZoom,
            bool SilentWindowZoom,
            bool EsWindowZoomLeft,
            bool EsWindowZoomRight

            )
        {

            // Identifier and description have lowercase parameter names, so they need no this.
            // qualifier.
            Identifier = identifier;
            Description = description;
            // The parameters share the property names, so this. is needed. Without it, each
            // parameter would be assigned to itself and the property would keep its default.
            this.LeftDrag = LeftDrag;
            this.MiddleDrag = MiddleDrag;
            this.RightDrag = RightDrag;
            this.WheelZoomKey = WheelZoomKey;
            this.PrimaryPanMouse = PrimaryPanMouse;
            this.TertiaryPanMouse = TertiaryPanMouse;
            this.PanDragModifier = PanDragModifier;
            this.PrimaryPanKey = PrimaryPanKey;
            this.SecondaryPanKey = SecondaryPanKey;
            this.WindowZoomLeft = WindowZoomLeft;
            this.WindowZoomRight = WindowZoomRight;
            this.MouseWheelForZoom = MouseWheelForZoom;
            this.SilentWindowZoom = SilentWindowZoom;
            this.EsWindowZoomLeft = EsWindowZoomLeft;
            this.EsWindowZoomRight = EsWindowZoomRight;

        }
    }
}
