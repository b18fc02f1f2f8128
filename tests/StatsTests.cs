using MoodOn.Core;
using System;
using System.IO;
using System.Text.Json;
using Xunit;

namespace MoodOn.Tests
{
    public class StatsTests
    {
        [Fact]
        public void Flush_AppendsOneLinePerEventInOrder_ThenNothingMore()
        {
            string home = Path.Combine(Path.GetTempPath(), "moodon-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            string file = Path.Combine(home, "MoodOn", "stats.jsonl");

            Stats.Shared.Track("mood_selected", "calm", null, null, null, null);
            Stats.Shared.Track("station_start", "calm", "st-1", true, 420, null);
            Stats.Shared.Track("session_duration", "calm", null, null, null, 1.5);
            Stats.Shared.Flush();
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(3, lines.Length);
            JsonElement start = JsonDocument.Parse(lines[1]).RootElement;
            Assert.Equal("mood_selected", JsonDocument.Parse(lines[0]).RootElement.GetProperty("name").GetString());
            Assert.Equal("station_start", start.GetProperty("name").GetString());
            Assert.Equal("st-1", start.GetProperty("stationId").GetString());
            Assert.True(start.GetProperty("ok").GetBoolean());
            Assert.Equal(420, start.GetProperty("ms").GetInt32());
            Assert.Equal(1.5, JsonDocument.Parse(lines[2]).RootElement.GetProperty("minutes").GetDouble());

            Stats.Shared.Flush();
            Assert.Equal(3, File.ReadAllLines(file).Length);
            Directory.Delete(home, true);
        }
    }
}
