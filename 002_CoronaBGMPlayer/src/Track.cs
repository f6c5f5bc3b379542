/*
 * Describes a track: a piece of music played from a start offset for a length, with a time-ordered
 * list of checkpoints and an optional default checkpoint that decide where playback jumps next.
 * Check finds the checkpoint nearest the current time within a threshold and asks it, then the
 * default, to choose a JumpTo by evaluating its Lua conditions. Instances are immutable and every
 * setter rebuilds through the main constructor, which rejects unordered checkpoints. Beat helpers
 * convert between seconds and bars or beats from the tempo and bar size.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Neo.IronLua;

namespace CoronaBGMPlayer
{
    /// <param name="Id">Id</param>
    /// <param name="MusicId">Referenced Music ID</param>
    /// <param name="CheckPoints">Pieces of metadata associated with certain time in the Music</param>
    /// <param name="StartOffset">The amount of skip when first playing the Music</param>
    /// <param name="Length">Length to play this Track, from StartOffset</param>
    /// <param name="BeatsPerMinutes">Speed of the track in Beats Per Minutes. Used for changing Query Length.</param>
    /// <param name="BeatsPerBar">Lyrical lengths in Beats per Bar. Used for changing Query Length.</param>
    public sealed class Track
    {
        public string Id { get; }
        public string MusicId { get; }
        public ImmutableArray<CheckPoint> CheckPoints { get; }
        public CheckPoint DefaultCheckPoint { get; }
        public TimeSpan StartOffset { get; } = TimeSpan.Zero;
        public TimeSpan Length { get; }
        public int BeatsPerMinutes { get; }
        public int BeatsPerBar { get; }

        public Track(
            string id,
            string musicId,
            TimeSpan startOffset,
            TimeSpan length,
            int bpm, int bpb) : this(id, musicId, ImmutableArray<CheckPoint>.Empty, null, startOffset, length, bpm, bpb)
        {
        }

        public Track(
            string id,
            string musicId,
            ImmutableArray<CheckPoint> checkPoints,
            CheckPoint defaultCheckPoint,
            TimeSpan startOffset,
            TimeSpan length,
            int beatsPerMinutes,
            int beatsPerBar)
        {
            var checkTimes = checkPoints.Select(c => c.Time);
            // Times must strictly increase, so two checkpoints at the same time are rejected as
            // well as out-of-order ones.
            if (checkTimes.Zip(checkTimes.Skip(1)).Any(t => t.Item1 >= t.Item2))
                throw new ArgumentException("CheckPoints are not ordered");
            Id = id;
            MusicId = musicId;
            CheckPoints = checkPoints;
            DefaultCheckPoint = defaultCheckPoint;
            StartOffset = startOffset;
            Length = length;
            BeatsPerMinutes = beatsPerMinutes;
            BeatsPerBar = beatsPerBar;
        }

        /// <summary>
        /// Falls back to the default checkpoint both when no checkpoint lies within the threshold
        /// and when the one found chooses nothing.
        /// </summary>
        public JumpTo? Check(TimeSpan now, TimeSpan threshold, Lua lua) =>
            Check(now, threshold)?.ChooseDestination(lua)
            ?? DefaultCheckPoint?.ChooseDestination(lua);

        public CheckPoint Check(TimeSpan now, TimeSpan threshold)
        {
            var index = CheckPoints.BinarySearch(CheckPoint.FromTime(now), CheckPoint.Comparer);
            if (index >= 0)
                // Return the exact CheckPoint
                return CheckPoints[index];
            // Get the location after
            index = ~index;

            // Fetch the closest check point within the threshold
            var closestDuration = threshold;
            CheckPoint closest = null;
            void TryFindClosestByIndex(int i)
            {
                if (i < 0 || i >= CheckPoints.Length) return;
                var checkPoint = CheckPoints[i];
                var distance = (checkPoint.Time - now).Duration();
                if (distance <= closestDuration)
                {
                    closestDuration = distance;
                    closest = checkPoint;
                }
            }
            // Only the neighbours after and before now are tried; the later is tested first, and
            // because the test uses <=, an equally distant earlier one replaces it. With
            // checkpoints at 10 s and 20 s, now at 15 s and a 5 s threshold, both are 5 s away and
            // the 10 s one is returned; with a 4 s threshold neither qualifies and null is
            // returned.
            TryFindClosestByIndex(index);
            TryFindClosestByIndex(index - 1);

            return closest;
        }

        #region Setters

        public Track SetId(string id) => new Track(
            id, MusicId,
            CheckPoints, DefaultCheckPoint,
            StartOffset, Length,
            BeatsPerMinutes, BeatsPerBar);

        public Track SetMusic(string musicId, TimeSpan startOffset, TimeSpan length) => new Track(
            Id, musicId,
            CheckPoints, DefaultCheckPoint,
            startOffset, length,
            BeatsPerMinutes, BeatsPerBar);

        public Track SetBPMAndBPB(int bpm, int bpb) => new Track(
            Id, MusicId,
            CheckPoints, DefaultCheckPoint,
            StartOffset, Length,
            bpm, bpb);

        /// <summary>
        /// Updates the list of CheckPoint entries from this track configuration
        /// </summary>
        /// <returns>New Track instance with updated CheckPoints list.</returns>
        public Track UpdateCheckPoint(CheckPoint toBeAdded, CheckPoint toBeRemoved)
        {
            // Removal runs before insertion so one call can move a checkpoint to a new time; the
            // one removed is found by Time alone.
            var result = CheckPoints;
            if (toBeRemoved is not null)
            {
                var removeIndex = result.BinarySearch(toBeRemoved, CheckPoint.Comparer);
                result = result.RemoveAt(removeIndex);
            }
            if (toBeAdded is not null)
            {
                var insertIndex = result.BinarySearch(toBeAdded, CheckPoint.Comparer);
                // If a checkpoint with the same time is already present the index is non-negative,
                // the new one is inserted beside it and the constructor then throws.
                if (insertIndex < 0) insertIndex = ~insertIndex;
                result = result.Insert(insertIndex, toBeAdded);
            }
            return SetCheckPoints(result);
        }

        /// <summary>
        /// Publicity reserved for Neo.IronLua. Used for Edit UI
        /// </summary>
        public Track SetCheckPoints(ImmutableArray<CheckPoint> newList) => new Track(
            Id, MusicId,
            newList, DefaultCheckPoint,
            StartOffset, Length,
            BeatsPerMinutes, BeatsPerBar);

        public Track SetDefaultCheckPoint(CheckPoint defaultCheckPoint)
        {
            // A default checkpoint is kept only if it has at least one conditional destination;
            // otherwise null is stored.
            if (defaultCheckPoint is null
                || !(defaultCheckPoint.Destinations?.Any() ?? false))
                defaultCheckPoint = null;

            return new Track(
                Id, MusicId,
                CheckPoints, defaultCheckPoint,
                StartOffset, Length,
                BeatsPerMinutes, BeatsPerBar);
        }

        #endregion

        #region Q Measure utilities

        public double GetBeatsFromSeconds(double seconds)
        {
            if (BeatsPerMinutes <= 0) return 0;

            var beats = seconds / 60 * BeatsPerMinutes;
            // Rounds down to a sixteenth of a beat: at 120 BPM, 1.3 s is 2.6 beats and becomes
            // 2.5625.
            return beats - beats % 0.0625;
        }

        public double GetSecondsFromBB(int bars, double beats)
        {
            if (BeatsPerMinutes <= 0 || BeatsPerBar <= 0) return 0;

            // Total beats over beats per minute gives minutes: 2 bars of 4 plus 1 beat at 120 BPM
            // is 9 / 120 × 60 = 4.5 s.
            return (bars * BeatsPerBar + beats) / BeatsPerMinutes * 60;
        }

        #endregion
    }
}
