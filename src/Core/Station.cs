/*
 * Mutable record for one radio station; PlayerEngine reads its Id, Url and Moods to choose and
 * open streams.
 */
using System.Collections.Generic;

namespace MoodOn.Core
{
    public sealed class Station
    {
        public string Id;
        public string Name;
        public string Url;
        public string Homepage;
        public HashSet<Mood> Moods;
        public Mood Primary;
        public string Source;
        public bool Active;
    }
}
