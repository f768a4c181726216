using System;
using System.Runtime.InteropServices;
using SpaceMap.Interop;

namespace SpaceMap.Models
{
    /// <summary>
    ///   The map's color: the built-in themes from the native core, the system
    ///   colors, and the mixes between them, as the colors WinUI's drawing calls
    ///   want.
    /// </summary>
    internal static partial class MapThemes
    {
        /// <summary>The theme override named on the command line (or empty) with the increased-contrast pick when there is none.</summary>
        public static unsafe SmTheme Pick(string overrideId, bool highContrast)
        {
            string id = overrideId.Length > 0 ? overrideId : highContrast ? "high-contrast" : "night";
            SmTheme t;
            // An unknown override id falls back to night rather than failing.
            if (Native.ThemeById(id, &t) != 0)
                Native.ThemeById("night", &t);
            // The contrast colors are derived only when no theme was named, so an explicit --theme
            // is kept as the native core defines it.
            if (highContrast && overrideId.Length == 0)
                DeriveContrast(ref t);
            return t;
        }

        /// <summary>
        ///   The increased-contrast rule: the surfaces take the system window
        ///   color, the ink roles the window text, the accent the highlight pair,
        ///   and the verdict chips the button face and text.
        /// </summary>
        static void DeriveContrast(ref SmTheme t)
        {
            // System indices: COLOR_WINDOW, COLOR_WINDOWTEXT, COLOR_HIGHLIGHT,
            // COLOR_HIGHLIGHTTEXT, COLOR_BTNFACE, COLOR_BTNTEXT.
            uint window = Sys(5), text = Sys(8),
                 accent = Sys(13), accentInk = Sys(14);
            uint button = Sys(15), buttonText = Sys(18);
            // After Sys the red channel is in bits 16..23; a red below 128 marks the window as
            // dark.
            bool dark = ((window >> 16) & 0xFF) < 128;
            t.Bg = t.Surface = t.Raised = t.NeutralTile = t.Sea = t.HatchGround = window;
            t.Ink = t.Line = t.Frame = t.Muted = t.SeaLine = t.GrewText = t.Shrank = t.Danger = text;
            t.ControlLine = t.InkSoft = t.TileLine = t.GrewInk = t.ShrankInk = text;
            t.Accent = accent;
            t.AccentInk = accentInk;
            t.VerdictSafeBg = t.VerdictReviewBg = t.VerdictKeepBg = button;
            t.VerdictSafeFg = t.VerdictReviewFg = t.VerdictKeepFg = buttonText;
            t.IsDark = dark ? 1 : 0;
        }

        public static uint Sys(int index)
        {
            uint c = GetSysColor(index); // 0x00BBGGRR
            // Swaps the red and blue bytes of the BGR value and adds full alpha, giving
            // 0xAARRGGBB.
            return 0xFF000000 | ((c & 0xFF) << 16) | (c & 0xFF00) | ((c >> 16) & 0xFF);
        }

        [DllImport("user32.dll")]
        static extern uint GetSysColor(int index);

        // 0xAARRGGBB as a WinUI color.
        public static Windows.UI.Color ToColor(uint argb)
        {
            return Windows.UI.Color.FromArgb(
                (byte)(argb >> 24),
                (byte)(argb >> 16),
                (byte)(argb >> 8),
                (byte)argb);
        }

        /// <summary>a·(1−t) + b·t per channel, fully opaque.</summary>
        public static Windows.UI.Color Mix(uint a, uint b, double t)
        {
            static byte M(uint x, uint y, int shift, double f) =>
                (byte)Math.Round(((x >> shift) & 0xFF) * (1 - f) + ((y >> shift) & 0xFF) * f);
            return Windows.UI.Color.FromArgb(255, M(a, b, 16, t), M(a, b, 8, t), M(a, b, 0, t));
        }

        public static uint MixArgb(uint a, uint b, double t)
        {
            var c = Mix(a, b, t);
            return 0xFF000000 | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
        }

        /// <summary>
        ///   How much a theme's neutral tiles carry a category tint of their own:
        ///   none on the night and high-contrast themes, 0.4 on the rest.
        /// </summary>
        public static double MutedStrength(SmTheme t)
        {
            return IdOf(t) switch
            {
                "high-contrast" => 0.0,
                "night" => 0.0,
                _ => 0.4,
            };
        }

        /// <summary>
        ///   How far a grew or shrank color pulls toward its own hue: a base of
        ///   0.45 on night and 0.25 elsewhere, rising with the intensity to the
        ///   full swatch.
        /// </summary>
        public static double ChangeAmount(SmTheme t, double intensity)
        {
            double baseAmount = IdOf(t) == "night" ? 0.45 : 0.25;
            // Intensity is clamped to 0..1: on night, 0.7 gives 0.45 + 0.55 × 0.7 = 0.835.
            return baseAmount + (1 - baseAmount) * Math.Clamp(intensity, 0, 1);
        }

        /// <summary>
        ///   The shrank ink: the theme's own, a light blue on night.
        /// </summary>
        public static uint ShrankText(SmTheme t) =>
            IdOf(t) == "night" ? 0xFF4DA8FF : t.Shrank;

        /// <summary>A tile's tint for rank: the neutral mixed with its category color.</summary>
        public static uint MutedTint(SmTheme t, int rank)
        {
            double s = MutedStrength(t);
            // A negative rank, or a theme with no tint strength, keeps the plain neutral.
            return rank >= 0 && s > 0
                ? MixArgb(t.NeutralTile, CategoryOf(t, rank), s)
                : t.NeutralTile;
        }

        /// <summary>A change swatch, as the brush's Color.</summary>
        public static Windows.UI.Color ChangeSwatch(SmTheme t, int rank, long delta) =>
            Mix(MutedTint(t, rank), delta > 0 ? t.Grew : t.Shrank, ChangeAmount(t, 0.7));

        /// <summary>A change figure's ink: the grew or shrank role from 50 MB up, Muted below.</summary>
        public static Windows.UI.Color DeltaColor(in SmTheme t, long delta)
        {
            const long figureMinimumDelta = 50_000_000L;
            // The 50,000,000-byte threshold applies to either direction, by absolute value.
            if (Math.Abs(delta) < figureMinimumDelta)
                return ToColor(t.Muted);
            return ToColor(delta > 0 ? t.GrewText : ShrankText(t));
        }

        /// <summary>The theme's category colour for a rank, round its six.</summary>
        public static unsafe uint CategoryOf(SmTheme t, int rank) => t.Category[rank % 6];

        public static unsafe string IdOf(SmTheme t)
        {
            return NativeStrings.Fixed(t.Id, 24);
        }

        public static unsafe string NameOf(SmTheme t)
        {
            return NativeStrings.Fixed(t.Name, 32);
        }
    }
}
