// Stand-in for the Wellavik.UI framework core: holds only what the browser host and its example call.

namespace Wellavik.UI.Automation;

/// <summary>Die Rolle eines Elements für die Barrierefreiheit.</summary>
public enum AutomationRolle
{
	Window, Pane, Label, Button, Hyperlink, CheckBox, Switch, RadioButton, Edit, Text, List, ListItem,
	Tree, TreeItem, Tab, TabItem, Menu, Toolbar, MenuItem, ScrollBar, Group, Slider, ProgressBar, Image,
	ToolTip, ComboBox, RangeBar, Separator, Table, Row, Cell, ColumnHeaderCell, Link, Thumb, Dialog,
	Expander, DropDown, Ribbon, SearchBox, RadioGroup, MenuBar, StatusBar, InfoToolTip
}

/// <summary>Die Zustände eines Elements für die Barrierefreiheit.</summary>
[Flags]
public enum AutomationZustand
{
	Aktiviert = 1,
	Fokussierbar = 2,
	Ausgewaehlt = 4,
	Angekreuzt = 8,
	NurLesen = 16,
	Mehrzeilig = 32,
	MehrfachAuswaehlbar = 64,
	Aufpoppend = 128,
	Editierbar = 256
}

/// <summary>Wie dringend Änderungen angesagt werden.</summary>
public enum AutomationLiveSetting { Off = 0, Polite = 1, Assertive = 2 }

/// <summary>Die Ausrichtung eines Elements.</summary>
public enum AutomationOrientation { None, Horizontal, Vertical }
