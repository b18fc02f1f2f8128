using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MoodOn.Core
{
    /// <summary>
    /// Listening events, kept in memory and appended by Flush to stats.jsonl (one JSON object a
    /// line) in the MoodOn folder; write failures are swallowed.
    /// </summary>
    public sealed class Stats
    {
        public static readonly Stats Shared = new Stats();

        private readonly List<string> pending = new List<string>();

        public void Track(string name, string mood, string stationId, bool? ok, int? ms, double? minutes)
        {
            pending.Add(JsonSerializer.Serialize(new { time = DateTime.Now.ToString("o"), name, mood, stationId, ok, ms, minutes }));
        }

        public void Flush()
        {
            if (pending.Count == 0) return;
            try
            {
                File.AppendAllLines(Path.Combine(Diag.Folder(), "stats.jsonl"), pending);
                pending.Clear();
            }
            catch { /* silent: stats are auxiliary */ }
        }
    }
}
