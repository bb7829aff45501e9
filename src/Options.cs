/*
 * Declares option enums for the bar's edge and its theme mode.
 */
namespace StatBar
{
    public enum BarEdge { Top, Bottom }
    public enum ThemeMode { System, Light, Dark }
}
