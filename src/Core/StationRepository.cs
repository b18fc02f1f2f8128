using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MoodOn.Core
{
    /// <summary>
    /// Reads the station catalog (stations.json beside the program) once, on creation.
    /// </summary>
    public sealed class StationRepository
    {
        /// <summary>Stations whose Active flag is set; empty when the catalog could not be read.</summary>
        public List<Station> Active { get; private set; }
        /// <summary>Why the catalog could not be read, or null.</summary>
        public string LoadError { get; private set; }

        public StationRepository()
        {
            Active = new List<Station>();
            string path = Path.Combine(AppContext.BaseDirectory, "stations.json");
            if (!File.Exists(path)) { LoadError = "找不到电台目录文件。"; return; }
            try
            {
                List<Station> active = new List<Station>();
                using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path)))
                {
                    foreach (JsonElement e in doc.RootElement.EnumerateArray())
                    {
                        Station s = new Station();
                        s.Id = e.GetProperty("id").GetString();
                        s.Name = e.GetProperty("name").GetString();
                        s.Url = e.GetProperty("url").GetString();
                        s.Homepage = e.GetProperty("homepage").GetString();
                        s.Moods = new HashSet<Mood>();
                        foreach (JsonElement k in e.GetProperty("moods").EnumerateArray())
                        {
                            Mood? m = MoodInfo.FromKey(k.GetString());
                            if (m.HasValue) s.Moods.Add(m.Value);
                        }
                        s.Primary = MoodInfo.FromKey(e.GetProperty("primary").GetString()) ?? Mood.Sleep;
                        s.Source = e.GetProperty("source").GetString();
                        s.Active = e.GetProperty("active").GetBoolean();
                        if (s.Active) active.Add(s);
                    }
                }
                Active = active;
            }
            catch (Exception)
            {
                LoadError = "电台目录无法读取，暂时没有可播放的电台。";
            }
        }
    }
}
