/*
 * Loads the mission definitions from a JSON resource, registers them as the singleton, and
 * post-processes them. Each entry's expressions are parsed, and unlockable breadcrumbs and elite
 * missions are gathered into sorted lists. A CRC32 of the database is then logged and passed to
 * GameDatabase.Backup along with the database.
 */
using BrisaTec;
using BrisaTec.Util;
using System;
using System.Collections.Generic;

namespace BrisaTec.Ccg
{
    public class DailyMissionDatabase : MTSingleton<DailyMissionDatabase>, ISingleton
    {
        [OmitFromChecksum]
        const string filename = "DailyMissionDb";

        [OmitFromChecksum]
        public uint checksum;

        /// <summary>
        /// Both lists are rebuilt by PostProcess on each load.
        /// </summary>
        [System.NonSerialized]
        [OmitFromChecksum]
        public List<GUID> BreadcrumbUnlock;

        [System.NonSerialized]
        [OmitFromChecksum]
        public List<DailyMissionData> EliteMissions;

        // ISingleton Functions

        public ISingleton Init()
        {
            return LoadFromResource();
        }

        public static DailyMissionDatabase LoadFromResource()
        {
            var dmDatabase = BrisaTec.Util.Json.FromJsonResouceFile<DailyMissionDatabase>(filename, true, Json.OptionFlags.PerformVersioning);
            // The instance is registered as pending before PostProcess runs, and PostProcess
            // finishes before the instance is returned to Init.
            MTSingleton<DailyMissionDatabase>.setPendingInstance(dmDatabase);
            dmDatabase.PostProcess();

            return dmDatabase;
        }

        /// <summary>
        /// For an unknown GUID it logs the GUID, its hex value and debugSource, then returns null.
        /// </summary>
        public DailyMissionData Get(GUID guid, string debugSource = "")
        {
            DailyMissionData dailyMission;
            if (!this.ByGuid.TryGetValue(guid, out dailyMission))
            {
                XDebug.LogWarning("DailyMissionDatabase: GUID[{0}, 0x{1}] not found. Source:{2}", guid, guid.value.ToString("X"), debugSource);
            }
            return dailyMission;
        }

        public Dictionary<GUID, DailyMissionData> ByGuid = new Dictionary<GUID, DailyMissionData>();

        void PostProcess()
        {
            this.BreadcrumbUnlock = new List<GUID>();
            this.EliteMissions = new List<DailyMissionData>();
            foreach (var pair in this.ByGuid)
            {
                DailyMissionData mission = pair.Value;
                mission.PostProcess();
                // Only breadcrumbs with an UnlockLevel above 0 join BreadcrumbUnlock. Breadcrumbs
                // at level 0 and daily missions join neither list.
                if (mission.Type == DailyMissionType.Breadcrumb && mission.UnlockLevel > 0)
                {
                    this.BreadcrumbUnlock.Add(pair.Key);
                }
                else if (mission.Type == DailyMissionType.Elite)
                {
                    this.EliteMissions.Add(mission);
                }
            }

            // Both sorts are ascending. BreadcrumbUnlock is ordered by unlock level, so levels 5,
            // 2 and 8 come out as 2, 5, 8, and EliteMissions is ordered by MaxEliteLevel.
            this.BreadcrumbUnlock.Sort(delegate(GUID a, GUID b)
            {
                return this.ByGuid[a].UnlockLevel.CompareTo(this.ByGuid[b].UnlockLevel);
            });
            this.EliteMissions.Sort(delegate(DailyMissionData a, DailyMissionData b)
            {
                return a.MaxEliteLevel.CompareTo(b.MaxEliteLevel);
            });

            this.checksum = CRC32.AddObject(this, 0U);
            XDebug.Log("DailyMissionDatabase count: {0}   crc: {1:x}", this.ByGuid.Count, this.checksum);
            GameDatabase.Backup(this, DailyMissionDatabase.filename, this.checksum);
        }
    }
}
