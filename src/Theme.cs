/*
 * Builds the bar's color set from a ThemeMode, reading the Windows light/dark preference and
 * accent color from the current user's registry. Create picks a fixed light or dark palette. It
 * uses the system accent, lightened on dark backgrounds, or a fixed fallback. ForLevel then maps a
 * usage percentage to accent, warning or critical. Registry failures are swallowed and lead to the
 * defaults.
 */
using System.Drawing;
using Microsoft.Win32;

namespace StatBar
{
    /// <summary>
    /// Barevná sada lišty – světlá nebo tmavá, se zvýrazňovací barvou Windows.
    /// </summary>
    internal sealed class Theme
    {
        /// <summary>
        /// All colors are set once in Create through private setters, so a Theme never changes
        /// after it is built; a different mode needs a new instance.
        /// </summary>
        public Color Back { get; private set; }
        public Color Text { get; private set; }
        public Color Dim { get; private set; }
        public Color Separator { get; private set; }
        public Color Accent { get; private set; }
        public Color Track { get; private set; }
        public Color Warning { get; private set; }
        public Color Critical { get; private set; }
        public Color Hover { get; private set; }
        public Color InputBack { get; private set; }
        public bool IsDark { get; private set; }

        public static Theme Create(ThemeMode mode)
        {
            // System mode counts as dark unless the registry reports a light theme, so a missing
            // or unreadable value gives the dark palette.
            bool dark = mode == ThemeMode.Dark ||
                        (mode == ThemeMode.System && !SystemUsesLightTheme());
            // Null from AccentColor means neither registry value could be read, and a fixed color
            // is used instead.
            var accent = AccentColor() ?? Color.FromArgb(0, 120, 212);
            if (!dark)
            {
                return new Theme
                {
                    IsDark = false,
                    Back = Color.FromArgb(243, 243, 243),
                    Text = Color.FromArgb(28, 28, 28),
                    Dim = Color.FromArgb(96, 96, 96),
                    Separator = Color.FromArgb(205, 205, 205),
                    Accent = accent,
                    Track = Color.FromArgb(218, 218, 218),
                    Warning = Color.FromArgb(157, 93, 0),
                    Critical = Color.FromArgb(196, 43, 28),
                    Hover = Color.FromArgb(228, 228, 228),
                    InputBack = Color.White
                };
            }
            // The dark palette uses a lighter copy of the accent, moving each channel a quarter of
            // the way toward 255.
            return new Theme
            {
                IsDark = true,
                Back = Color.FromArgb(32, 32, 32),
                Text = Color.FromArgb(235, 235, 235),
                Dim = Color.FromArgb(160, 160, 160),
                Separator = Color.FromArgb(70, 70, 70),
                Accent = Lighten(accent, 0.25),
                Track = Color.FromArgb(60, 60, 60),
                Warning = Color.FromArgb(252, 185, 0),
                Critical = Color.FromArgb(255, 99, 97),
                Hover = Color.FromArgb(52, 52, 52),
                InputBack = Color.FromArgb(45, 45, 45)
            };
        }

        /// <summary>
        /// Thresholds are inclusive: 92 or more is Critical, 80 up to below 92 is Warning, and
        /// anything lower, including negative values, is Accent; for example, 85 gives Warning.
        /// </summary>
        public Color ForLevel(double percent)
        {
            if (percent >= 92) return Critical;
            if (percent >= 80) return Warning;
            return Accent;
        }

        private static bool SystemUsesLightTheme()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                {
                    object v = key == null ? null : key.GetValue("SystemUsesLightTheme");
                    // Only an int value that is non-zero counts as light; a missing key, a missing
                    // value or a value of another type returns false.
                    return v is int && (int)v != 0;
                }
            }
            catch { return false; }
        }

        /// <summary>Zvýrazňovací barva systému (DWM).</summary>
        private static Color? AccentColor()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM"))
                {
                    object accent = key == null ? null : key.GetValue("AccentColor"); // ABGR
                    // AccentColor is tried first, and ColorizationColor is read only when
                    // AccentColor is absent or not an int; both conversions drop alpha.
                    if (accent is int) return FromAbgr((int)accent);
                    object colorization = key == null ? null : key.GetValue("ColorizationColor"); // ARGB
                    if (colorization is int) return FromArgb((int)colorization);
                }
            }
            catch { }
            // Reached when the key is missing, neither value is an int, or reading threw.
            return null;
        }

        internal static Color FromAbgr(int value)
        {
            uint v = (uint)value;
            // Takes the lowest byte as red, the next as green and the third as blue, ignoring the
            // top byte; for example, 0xFF112233 gives R=0x33, G=0x22, B=0x11.
            return Color.FromArgb((int)(v & 0xFF), (int)((v >> 8) & 0xFF), (int)((v >> 16) & 0xFF));
        }

        internal static Color FromArgb(int value)
        {
            uint v = (uint)value;
            // Takes red from bits 16–23, green from 8–15 and blue from 0–7, ignoring the top byte;
            // for example, 0xFF112233 gives R=0x11, G=0x22, B=0x33.
            return Color.FromArgb((int)((v >> 16) & 0xFF), (int)((v >> 8) & 0xFF), (int)(v & 0xFF));
        }

        private static Color Lighten(Color c, double amount)
        {
            // Each channel moves the given fraction of its distance to 255, truncated; with 0.25 a
            // channel of 0 becomes 63 and 200 becomes 213. The result is always opaque.
            return Color.FromArgb(
                (int)(c.R + (255 - c.R) * amount),
                (int)(c.G + (255 - c.G) * amount),
                (int)(c.B + (255 - c.B) * amount));
        }
    }
}
