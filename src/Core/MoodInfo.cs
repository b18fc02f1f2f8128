/*
 * Static lookup tables for the Mood values: a fixed order in All, a lowercase key, a short display
 * label, a descriptive phrase, and light- and dark-theme tint colors. Every switch routes its
 * default branch to the Sleep result, so any Mood value outside the three named cases gets Sleep's
 * key, text or color.
 */
using System.Windows.Media;

namespace MoodOn.Core
{
    public static class MoodInfo
    {
        /// <summary>
        /// The list PlayerEngine.PlayRandomMood draws from, one index chosen uniformly.
        /// </summary>
        public static readonly Mood[] All = new Mood[] { Mood.Bright, Mood.Calm, Mood.Energy, Mood.Sleep };

        /// <summary>
        /// The label passed to every Stats.Shared.Track call in PlayerEngine.
        /// </summary>
        public static string Key(Mood m)
        {
            switch (m)
            {
                case Mood.Bright: return "bright";
                case Mood.Calm: return "calm";
                case Mood.Energy: return "energy";
                default: return "sleep";
            }
        }

        /// <summary>
        /// Inverse of Key: matching is exact and case-sensitive, and null or any other string
        /// returns null rather than a default mood.
        /// </summary>
        public static Mood? FromKey(string key)
        {
            switch (key)
            {
                case "bright": return Mood.Bright;
                case "calm": return Mood.Calm;
                case "energy": return Mood.Energy;
                case "sleep": return Mood.Sleep;
                default: return null;
            }
        }

        public static string DisplayName(Mood m)
        {
            switch (m)
            {
                case Mood.Bright:
                    return "悦";
                case Mood.Calm:
                    return "静";
                case Mood.Energy:
                    return "燃";
                default:
                    return "眠";
            }
        }

        public static string Feel(Mood m)
        {
            switch (m)
            {
                case Mood.Bright: return "轻松愉悦";
                case Mood.Calm: return "安定专注";
                case Mood.Energy: return "节奏能量";
                default: return "舒缓入睡";
            }
        }

        /// <summary>Mood tint color (light theme base).</summary>
        public static Color Tint(Mood m)
        {
            switch (m)
            {
                case Mood.Bright: return Color.FromRgb(0xF2, 0x9E, 0x38);
                case Mood.Calm: return Color.FromRgb(0x6B, 0xA8, 0x99);
                case Mood.Energy: return Color.FromRgb(0xE6, 0x61, 0x4D);
                default: return Color.FromRgb(0x80, 0x70, 0xAD);
            }
        }

        /// <summary>Animation tint for dark theme (brighter).</summary>
        public static Color TintDark(Mood m)
        {
            switch (m)
            {
                // Each channel is higher than the matching Tint value, for example Bright goes F2
                // to FA, 9E to B3 and 38 to 52.
                case Mood.Bright: return Color.FromRgb(0xFA, 0xB3, 0x52);
                case Mood.Calm: return Color.FromRgb(0x80, 0xBD, 0xAD);
                case Mood.Energy: return Color.FromRgb(0xF2, 0x7A, 0x66);
                default: return Color.FromRgb(0x9E, 0x8F, 0xCC);
            }
        }
    }
}
