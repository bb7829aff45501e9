/*
 * Declares option enums for the bar's edge and its theme mode.
 */
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Windows.Forms;
using StatBar.Modules;

namespace StatBar
{
    public enum BarEdge { Top, Bottom }
    public enum ThemeMode { System, Light, Dark }
}
