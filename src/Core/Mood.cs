namespace MoodOn.Core
{
    /// <summary>The four moods, in the order of MoodInfo.All.</summary>
    public enum Mood { Bright, Calm, Energy, Sleep }
}
