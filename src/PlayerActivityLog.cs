/*
 * Records when a player is active, as one bit per ten-minute chunk for each of the last thirty
 * days, and predicts when the player is next likely to be awake. MarkActive is the only writer of
 * History. GetNextAwakeTime reads it in three stages. GenerateAwakeActivityTable fills short idle
 * gaps in a copy of the history. GenerateAwakeTable folds that copy into a single day of awake
 * chunks. The method then scans forward from the requested time to the first awake chunk. When
 * there is no usable history, it falls back to fixed daytime hours.
 */
using BrisaTec;
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
    public class PlayerActivityLog
    {
        public struct Entry
        {
            /// <summary>
            /// One bit per chunk of the day: bit n covers the span that starts n times
            /// ChunkDuration after midnight.
            /// </summary>
            public BitSet ActivityBits;
            public DateTime Date;
            /// <summary>
            /// A default Entry has a year-one Date, so unused slots in History count as invalid.
            /// </summary>
            public bool IsValid { get { return Date > XTime.UnixEpoch; } }
        }

        public static readonly TimeSpan ChunkDuration = TimeSpan.FromMinutes( 10.0 );

        private const int HistoryLimit = 30;
        /// <summary>
        /// Index 0 is the newest day and higher indices are older days; the array holds at most
        /// HistoryLimit days.
        /// </summary>
        public Entry[] History;
        /// <summary>
        /// Starts at MinValue, so the fallback branch in GetNextAwakeTime stays off until
        /// MarkActive has run once.
        /// </summary>
        public TimeSpan LastLocalTimeUtcOffset = TimeSpan.MinValue;            // cached local time utc offset for when GenerateAwakeTimeTable was ran.

        private static readonly TimeSpan AwakeWindow                = TimeSpan.FromHours( 4.0 );
        private static readonly TimeSpan SmallAwakeChunkRemovalThreshold = TimeSpan.FromHours( 4.0 );
        private static readonly TimeSpan SmallAwakeChunkThreshold = TimeSpan.FromHours( 1.0 );

        /// <summary>
        /// One day over ten-minute chunks gives 144 chunks per day.
        /// </summary>
        private static int ChunkCount           { get { return (int)Math.Ceiling( XTime.Divide( TimeSpan.FromDays( 1.0 ), ChunkDuration ) ); } }
        /// <summary>
        /// Four hours over ten-minute chunks gives 24 chunks.
        /// </summary>
        private static int AwakeWindowChunkCount{ get { return (int)Math.Ceiling( XTime.Divide( AwakeWindow, ChunkDuration )      ); } }

        public void MarkActive( DateTime currentTime, TimeSpan localTimeUtcOffset )
        {
            DateTime date = currentTime.Date;    // zero out the time
            // Day boundaries depend on the offset, so when the offset changes the old days no
            // longer line up and the whole history is discarded.
            if(History == null || LastLocalTimeUtcOffset != localTimeUtcOffset)
            {
                History = new Entry[HistoryLimit];
            }
            if(History.Length != HistoryLimit)
            {
                // Brings a history of any other length back to HistoryLimit.
                Array.Resize( ref History, HistoryLimit );
            }
            if(History[0].Date != date)
            {
                // When a new day starts, every entry moves one slot older and the oldest day drops
                // off the end.
                Array.Copy( History, 0, History, 1, History.Length - 1 );
                History[0]                = new Entry { Date = date, ActivityBits = new BitSet( ChunkCount ) };
            }
            // Truncates to the chunk that holds the current time. For example, 13:25 is 805
            // minutes, and 805 / 10 gives chunk 80.
            int         timeIndex         = (int)XTime.Divide( currentTime.TimeOfDay, ChunkDuration );
            History[0].ActivityBits.Set( timeIndex );
            LastLocalTimeUtcOffset                    = localTimeUtcOffset;
        }

        public Entry[] GenerateAwakeActivityTable( DateTime currentTime )
        {
            // The gaps are filled on deep copies, so History itself keeps only the chunks that
            // were really marked.
            Entry[] awakeHistory = CloneEntries( History );
            int chunkCount = ChunkCount;

            int lastActivityIndex = -1;
            // entriesIndex runs backwards in time: index 0 is the last chunk of the newest day,
            // and after 144 steps it reaches the last chunk of the previous day. This lets a gap
            // that spans midnight be filled.
            for(int entriesIndex=0; entriesIndex < History.Length * chunkCount; )
            {
                int entryIndex = entriesIndex / chunkCount;
                int chunkIndex = chunkCount - 1 - entriesIndex % chunkCount;

                if(awakeHistory[entryIndex].IsValid)
                {
                    // Only chunks that started before currentTime count. Each such active chunk
                    // closes a gap with the previous active chunk. Example: active chunks at
                    // indices 10 and 30 are 200 minutes apart, which is under four hours, so
                    // indices 10 to 29 are set.
                    if(currentTime > awakeHistory[entryIndex].Date + XTime.Multiply( ChunkDuration, chunkIndex ) && awakeHistory[entryIndex].ActivityBits[chunkIndex])
                    {
                        FillAwakeGap( lastActivityIndex, entriesIndex, (jj) => { awakeHistory[jj / chunkCount].ActivityBits.Set( chunkCount - 1 - jj % chunkCount ); } );
                        lastActivityIndex = entriesIndex;
                    }
                    entriesIndex++;
                }
                else
                {
                    // An invalid day is skipped whole. lastActivityIndex is kept, but any later
                    // active chunk is then at least 144 chunks away, so no gap is filled across
                    // that day.
                    entriesIndex += chunkCount;
                }
            }

            return awakeHistory;
        }

        public BitSet GenerateAwakeTable( Entry[] awakeHistory )
        {
            int chunkCount = ChunkCount;

            // use an extended (circular) representation so that the ChunkCount boundaries are ignored
            int lastActivityIndex = -1;
            // For each chunk of the day, this counts on how many sampled days that chunk was
            // active.
            int[] extendedActiveSampleCount = new int[chunkCount];
            int activeSampleCount = 0;
            int totalSampleCount = 0;
            for(int entriesIndex = 0; entriesIndex < History.Length * chunkCount; )
            {
                int entryIndex = entriesIndex / chunkCount;
                int chunkIndex = entriesIndex % chunkCount;

                if(awakeHistory[entryIndex].IsValid)
                {
                    if(DateTime.UtcNow > awakeHistory[entryIndex].Date + XTime.Multiply( ChunkDuration, chunkIndex ))
                    {
                        if(awakeHistory[entryIndex].ActivityBits[chunkIndex])
                        {
                            extendedActiveSampleCount[chunkIndex]++;
                            activeSampleCount++;
                        }
                        totalSampleCount++;
                    }
                    entriesIndex++;
                }
                else
                {
                    entriesIndex += ChunkCount;
                }
            }

            // This is the overall fraction of sampled chunks that were active. A chunk of the day
            // becomes awake when its own active rate reaches this fraction.
            float minThreshold1 = (float)activeSampleCount / totalSampleCount;     // player has to be active at least this many times during the day to be a category 1 entry

            // go through entries and determine categories
            BitSet awake = new BitSet( ChunkCount );
            for(int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                // This is the ceiling of total / 144, which gives roughly the number of days
                // sampled. Example: 10 full days give 1440 samples; with 360 active the threshold
                // is 0.25, and a chunk active on 3 of the 10 days (0.3) is awake while one active
                // on 2 days (0.2) is not.
                int avgSamples = totalSampleCount / chunkCount + (totalSampleCount % chunkCount > 0 ? 1 : 0);    // simulate ceil command.
                awake[chunkIndex] = (float)extendedActiveSampleCount[chunkIndex] / avgSamples >= minThreshold1;
            }

            // fill in missing chunks
            lastActivityIndex = -1;
            // The scan runs 24 chunks past the end and wraps modulo the length, so a gap that
            // crosses midnight is filled as well.
            for(int chunkIndex = 0; chunkIndex < chunkCount + AwakeWindowChunkCount; chunkIndex++)
            {
                if(awake[chunkIndex % awake.Length])
                {
                    FillAwakeGap( lastActivityIndex, chunkIndex, (jj) => { awake.Set( jj % awake.Length ); } );
                    lastActivityIndex = chunkIndex;
                }
            }

            // Remove any awake sequences that are smaller than the threshold, but only if there are blocks over long enough
            if(XTime.Multiply( ChunkDuration, CountLongestSequenceOfSetBits( awake ) ) >= SmallAwakeChunkRemovalThreshold)
            {
                lastActivityIndex = -1;
                // One hour over ten-minute chunks gives 6 chunks. The scan runs that far past the
                // end so that a run wrapping midnight is still measured.
                int extendedChunkCount = (int)XTime.Divide( SmallAwakeChunkThreshold, ChunkDuration );
                for(int chunkIndex = 0; chunkIndex < chunkCount + extendedChunkCount; chunkIndex++)
                {
                    // A false-to-true step marks the start of a run; the run starts at the next
                    // chunk.
                    if(lastActivityIndex < 0 && !awake[chunkIndex % awake.Length] && awake[(chunkIndex + 1) % awake.Length])
                    {
                        lastActivityIndex = chunkIndex + 1;
                    }
                    else if(lastActivityIndex >= 0 && awake[chunkIndex % awake.Length] && !awake[(chunkIndex + 1) % awake.Length])
                    {
                        // The run covers start through chunkIndex, so a run of 6 chunks or fewer
                        // is cleared. Example: a run from 50 to 55 gives 5, which is below 6, so
                        // it is cleared; a run from 50 to 56 gives 6 and is kept.
                        if(chunkIndex - lastActivityIndex < extendedChunkCount)
                        {
                            for(int ii = lastActivityIndex; ii < chunkIndex + 1; ii++)
                            {
                                awake[ii % awake.Length] = false;
                            }
                        }
                        lastActivityIndex = -1;
                    }
                }
            }

            return awake;
        }

        public DateTime GetNextAwakeTime( DateTime time, DateTime currentTime )
        {
            if(History != null && History[0].IsValid)
            {
                var awakeHistory = GenerateAwakeActivityTable( currentTime );
                BitSet awake = GenerateAwakeTable( awakeHistory );
                // The result is offset from time by whole chunks, so it keeps time's minutes
                // within the chunk rather than snapping to a chunk boundary.
                int currentIndex = (int)XTime.Divide( time.TimeOfDay, ChunkDuration );
                for(int ii = 0; ii < ChunkCount; ii++)
                {
                    if(awake[(currentIndex + ii) %awake.Length])
                    {
                        return time + XTime.Multiply( ChunkDuration, ii );   // this should be between in waking hours if this player wants to play
                    }
                }
            }

            // no information about player's habits. Wait till his/her general waking hours.
            if(LastLocalTimeUtcOffset >= TimeSpan.FromHours( -20.0 ))    // assume player has information for this to work, we won't choose +22 since we don't really believe anyone would play at that time.
            {
                if(time.TimeOfDay >= TimeSpan.Zero                      && time.TimeOfDay < TimeSpan.FromHours(  8.0 ))
                {
                    return time + TimeSpan.FromHours( 8 ) - time.TimeOfDay; // After 8am
                }
                else
                if(time.TimeOfDay >= TimeSpan.FromHours( 22.0 ) && time.TimeOfDay < TimeSpan.FromHours( 24.0 ) )
                {
                    return time + TimeSpan.FromHours( 24 ) - time.TimeOfDay + TimeSpan.FromHours( 8 ); // After 8am!
                }
            }

            return time;
        }

        // go through the sets of true bits, and fill in them in the table if they are less than AwakeWindow apart
        private static void FillAwakeGap( int lastActivityIndex, int activeIndex, Action<int> setIndex )
        {
            // The range filled is [lastActivityIndex, activeIndex). The chunk at activeIndex is
            // already set, and nothing is filled when there is no earlier active chunk (−1).
            if(lastActivityIndex >= 0 && XTime.Multiply( ChunkDuration, activeIndex - lastActivityIndex ) < AwakeWindow)   // < because A to B is + 1, and awake window inclusive
            {
                for(int ii = lastActivityIndex; ii < activeIndex; ii++)
                {
                    setIndex( ii );
                }
            }
        }

        private static Entry[] CloneEntries( Entry[] entries )
        {
            Entry[] clone = new Entry[entries.Length];
            for(int ii = 0; ii < entries.Length; ii++)
            {
                // Copies each BitSet so that setting bits in the clone leaves the source entry
                // unchanged. An entry with null bits stays null.
                clone[ii] = new Entry { Date = entries[ii].Date, ActivityBits = entries[ii].ActivityBits != null ? new BitSet( entries[ii].ActivityBits ) : null };
            }
            return clone;
        }

        private static int CountLongestSequenceOfSetBits( BitSet bitSet )
        {
            BitSet clone = new BitSet( bitSet );
            int count = 0;
            // Each pass shifts by one and ANDs with the original, so a bit survives only while the
            // run behind it continues. A run of n set bits disappears after n passes, and the pass
            // count is the longest run. Example: 0111 gives 3.
            while(!clone.IsZero)
            {
                clone.ShiftLeft( 1 );
                clone.And( bitSet );
                count++;
            }
            return count;
        }
    }
}
