using System.Collections.Generic;
using BrisaTec.Util;
using BrisaTec.Util.Versioner;
using XVersion = BrisaTec.Util.XVersion;

namespace BrisaTec.Ccg
{
    /// <summary>
    /// Steps run in order 10, 28, 33; step 28 finds missions under the "DailyMissions" key that
    /// step 10 creates.
    /// </summary>
    public static class DailyMissionCollectionVersioner
    {
        /// <summary>
        /// Perform any conversion from one integer version to another for a jssonified DailyMissionCollection.
        /// </summary>
        /// <param name="dataVersion">The version of the input data</param>
        /// <param name="targetVersion">The version of the desired output data</param>
        /// <param name="data">The serialized data for an object.</param>
        /// <returns>true if the data was converted or needed no conversion, false if a conversion step failed.</returns>
        public static bool Convert(int dataVersion, int targetVersion, Dictionary<string, object> data)
        {
            if (data != null)
            {
                {
                    // Version within which top-level DailyMissionCollection property "Missions" changed to "DailyMissions"
                    const int version = 10;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Convert version within top-level object
                        if (!XDebug.Verify(data.Rename("Missions", "DailyMissions")))
                        {
                            return false;
                        }

                        dataVersion = version;
                    }
                }

                {
                    // Version within which Daily mission and breadcrumb Guids were changed to GUID
                    const int version = 28;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Iterate collection %DailyList items versioning each
                        if (VersionerUtil.TryGetSubobject(data, "DailyMissions", out List<object> missions))
                        {
                            // Compute set of missions so we can remove dupes
                            var token = new HashSet<GUID>();

                            // Iterate over a copy so we can remove dupes
                            foreach (object missionToken in new List<object>(missions))
                            {
                                if (missionToken is Dictionary<string, object> missionData)
                                {
                                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(missionData, "Guid", out string guid)))
                                    {
                                        return false;
                                    }

                                    if (!XDebug.Verify(GUID.TryParse(guid, out GUID parsedGuid)))
                                    {
                                        return false;
                                    }

                                    // Remove any duplicated GUIDs
                                    if (!token.Add(parsedGuid))
                                    {
                                        if (!XDebug.Verify(missions.Remove(missionToken)))
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                        // Iterate collection %Breadcrumbs items versioning each
                        if (VersionerUtil.TryGetSubobject(data, "BreadcrumbMissions", out List<object> breadcrumbs))
                        {
                            // Compute set of breadcrumbs so we can remove dupes
                            var breadcrumbToken = new HashSet<GUID>();

                            // Iterate over a copy so we can remove dupes
                            foreach (object breadcrumbMissionToken in new List<object>(breadcrumbs))
                            {
                                if (breadcrumbMissionToken is Dictionary<string, object> breadcrumbMission)
                                {
                                    if (!XDebug.Verify(VersionerUtil.TryGetSubobject(breadcrumbMission, "Guid", out string guid)))
                                    {
                                        return false;
                                    }

                                    if (!XDebug.Verify(GUID.TryParse(guid, out GUID parsedGuid)))
                                    {
                                        return false;
                                    }

                                    // Remove any duplicated GUIDs
                                    if (!breadcrumbToken.Add(parsedGuid))
                                    {
                                        if (!XDebug.Verify(breadcrumbs.Remove(breadcrumbMissionToken)))
                                        {
                                            return false;
                                        }
                                    }
                                }
                            }
                        }
                        dataVersion = version;
                    }
                }

                {
                    // Version within which "EnergyTimestamp" and "LastClaimTime"
                    // values were removed from this save file.
                    const int version = 33;
                    if (dataVersion < version && targetVersion >= version)
                    {
                        // Delete the two keys that are no longer needed
                        data.TryDeleteKey("EnergyTimestamp");
                        data.TryDeleteKey("LastClaimTime");
                        dataVersion = version;
                    }
                }
            }
            return true;
        }
    }
}
