using MoodOn.Core;
using System.Linq;
using Xunit;

namespace MoodOn.Tests
{
    public class StationRepositoryTests
    {
        [Fact]
        public void ShippedCatalog_HasTwoActiveStationsPerMood()
        {
            var repo = new StationRepository();
            Assert.Null(repo.LoadError);
            foreach (Mood m in MoodInfo.All)
                Assert.True(repo.Active.Count(s => s.Moods.Contains(m) && !string.IsNullOrEmpty(s.Url)) >= 2, MoodInfo.Key(m));
            Assert.Equal(repo.Active.Count, repo.Active.Select(s => s.Id).Distinct().Count());
        }

        [Fact]
        public void MoodKeys_RoundTripAndRejectOthers()
        {
            foreach (Mood m in MoodInfo.All)
                Assert.Equal(m, MoodInfo.FromKey(MoodInfo.Key(m)));
            Assert.Null(MoodInfo.FromKey("Calm"));
            Assert.Null(MoodInfo.FromKey("happy"));
        }
    }
}
