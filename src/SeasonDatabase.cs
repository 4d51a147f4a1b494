/*
 * Holds the season table loaded from the SeasonsDb JSON resource, where rows are expected to be
 * sorted by Index with non-overlapping [Start, End) ranges. LoadFromResource deserializes the
 * table and runs PostSerialize, which checks each row, fills the dbid lookup, primes the
 * current-season cache, computes a CRC32 checksum and backs the table up. GetCurrent then finds
 * the season that contains the present UTC time by scanning forward from the cached position.
 */
using System;
using System.Collections.Generic;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    [Serializable]
    public class SeasonData
    {
        public Int32 Index; // array index that also dictates sorting order
        public DBID Dbid;   // season id
        public string Name;
        public DateTime Start;  // inclusive
        public DateTime End;    // exclusive
        public Rewards[] Rewards = new Rewards[5];
    }

    [Serializable]
    public class SeasonDatabase
    {
        public List<SeasonData> data = new List<SeasonData>();

        [NonSerialized, OmitFromChecksum]
        public Dictionary<DBID, SeasonData> bydbid = new Dictionary<DBID, SeasonData>();
        [NonSerialized, OmitFromChecksum]
        volatile Int32 current;

        [NonSerialized, OmitFromChecksum]
        const string filename = "SeasonsDb";
        [NonSerialized, OmitFromChecksum]
        public UInt32 checksum;

        private void PostSerialize()
        {
            for (var i = 0; i < data.Count; ++i)
            {
                // The reported row is the index plus 2, so the first entry is row 2.
                var row = i + 2;
                XDebug.VerifyWarn(data[i].Index == i, "SeasonDb index mismatch in row:{0}", row);
                XDebug.VerifyWarn(data[i].Dbid != DBID.Invalid, "SeasonDb invalid dbid in row:{0}", row);
                XDebug.VerifyWarn(data[i].Start >= new DateTime(2018, 1, 1), "SeasonDb invalid start date in row:{0}", row);
                // An unset End marks an open-ended season that never finishes.
                if (data[i].End == DateTime.MinValue)
                    data[i].End = DateTime.MaxValue;
                XDebug.VerifyWarn(data[i].End > data[i].Start, "SeasonDb end date must be later than start in row:{0}", row);
                XDebug.VerifyWarn(i == 0 || data[i].Start >= data[i - 1].End, "SeasonDb start date must be >= previous season's end date in row:{0}", row);

                // Dictionary.Add throws on a duplicate Dbid, unlike the checks above, which only
                // warn.
                bydbid.Add(data[i].Dbid, data[i]);
            }

            // this is a singleton, hence we want to move the initial null value to an actual season value
            GetCurrent();

            // The checksum is taken after End values are filled in, so open-ended seasons hash
            // with DateTime.MaxValue.
            checksum = CRC32.AddObject(this);
            XDebug.Log("SeasonsDb count: {0}   crc: {1:x}", data.Count, checksum);

            WorldDatabase.Backup(filename, this, checksum);
        }

        public static SeasonDatabase LoadFromResource(WorldDatabase wdb)
        {
            var sdb = Json.FromJsonResouceFile<SeasonDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            sdb.PostSerialize();
            return sdb;
        }

        public SeasonData Get(int index)
        {
            if (!XDebug.Verify(index >= 0 && index < data.Count, "Invalid season index: {0}", index)) return null;
            return data[index];
        }

        public SeasonData GetCurrent()
        {
            var now = DateTime.UtcNow;
            var tempCurrent = current;

            if (tempCurrent < 0) { tempCurrent = 0; }

            // Earlier seasons are skipped for good: time only moves forward and seasons are
            // sorted, so a past season cannot become current again.
            while (tempCurrent < data.Count)
            {
                // Seasons are sorted, so a season that has not started yet ends the scan.
                if (now < data[tempCurrent].Start)
                    return null;

                // Example: with current 1 and now inside data[2], the loop passes data[1], returns
                // data[2] and stores 2.
                if (now >= data[tempCurrent].Start && now < data[tempCurrent].End)
                {
                    if (current != tempCurrent)
                        current = tempCurrent;  // if race condition occurs we simply forget to update current, it's not fatal
                    return data[tempCurrent];
                }

                ++tempCurrent;
            }

            // Past the last season the cache is set to data.Count, so later calls skip the loop
            // and return null.
            if (current != tempCurrent)
                current = data.Count;

            return null;
        }

        public SeasonData GetByDbid(DBID dbid)
        {
            SeasonData seasonData;
            if (!bydbid.TryGetValue(dbid, out seasonData))
                return null;

            return seasonData;
        }

        public static char GetTierCode(RankTier tier)
        {
            switch (tier)
            {
                case RankTier.Bronze: return 'B';
                case RankTier.Silver: return 'S';
                case RankTier.Gold: return 'G';
                case RankTier.Mythril: return 'M';
                case RankTier.Champion: return 'C';
            }

            // Any tier not listed above maps to a space.
            return ' ';
        }
    }
}
