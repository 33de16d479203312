// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

namespace Wellavik.UI.Controls;

/// <summary>Der Zustand eines Umschalters.</summary>
public enum ToggleState { Off, On, Indeterminate }

/// <summary>Der Klappzustand eines Elements.</summary>
public enum ExpandCollapseState { Collapsed, Expanded, PartiallyExpanded, LeafNode }

/// <summary>Der Zustand eines Fensters.</summary>
public enum WindowState { Normal, Minimized, Maximized, Fullscreen }
