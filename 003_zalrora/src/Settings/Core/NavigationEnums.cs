namespace zalrora.Settings.Core;

// The mouse and key choices that a navigation profile is made of.

public enum PanDirection { None, Left, Right }

public enum MiddleAction { Nothing, Pan, Zoom, Invert }

public enum ZoomModifier { None, Ctrl, Shift, Alt }

public enum MouseButtons { None, Left, Middle, Right }

public enum DragModifier { None, Ctrl, Shift, Alt }

public enum WpfKeys { None, Space, Ctrl, Shift, Alt }

public enum MouseDragDirection { None, DiagonalLeft, DiagonalRight }

public enum MouseZoom { Wheel, Ctrl }
