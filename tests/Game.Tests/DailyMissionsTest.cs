using System.Collections.Generic;
using System.IO;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class DailyMissionsTest
    {
        const ulong WinThree = 0x6001;

        // The mission table, written as the game's resource file (Resources/GameData/DailyMissionDb.json).
        const string Missions = @"{ ""ByGuid"": {
  ""0x6001"": { ""Guid"": ""0x6001"", ""Name"": ""TestWinThree"", ""Type"": ""Daily"", ""Threshold"": 3,
    ""RewardGold"": 50, ""TriggerConditionEvalStr"": ""1"" }
} }";

        static bool loaded;

        // Loads the table through DailyMissionDatabase's own loader, once a run, and puts the data
        // path back as it was.
        static void LoadMissions()
        {
            if (loaded)
                return;
            loaded = true;
            string oldDataPath = Application.dataPath;
            string dataPath = Path.Combine(Path.GetTempPath(), "DailyMissionsTest-" + Path.GetRandomFileName());
            string dir = Path.Combine(dataPath, "Resources", "GameData");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "DailyMissionDb.json"), Missions);
            EngineHost.SetPaths(dataPath, null);
            try
            {
                Assert.NotNull(MTSingleton<DailyMissionDatabase>.Instance.Get(new GUID(WinThree)));
            }
            finally
            {
                EngineHost.SetPaths(oldDataPath, null);
                Directory.Delete(dataPath, true);
            }
        }

        // The missions the server resets to, then progress pushed after game events; the
        // mission is ready to collect only once the server marks it complete.
        [Fact]
        public void ProgressUpdatesCompleteTheMission()
        {
            LoadMissions();
            bool created = !ClientController.IsInstantiated;
            ClientController client = created ? new GameObject("ClientController").AddComponent<ClientController>() : ClientController.Instance;
            CDailyMissionCollection oldCollection = client.DailyMissionCollection;
            uint oldViewed = client.LastViewedDailyMissions;
            try
            {
                var guid = new GUID(WinThree);
                var state = new SDailyMissionStateCollection { DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(guid) } };
                TestClient.Receive(client, new DailyMissionsReset_FeCl(0, state));
                Assert.True(client.HasDailyMissionCollection);
                Assert.True(client.HasDailyMissionsInProgress());
                Assert.False(client.HasDailyMissionsToCollect());

                TestClient.Receive(client, new DailyMissionProgressUpdate_FeCl(guid, 2, false));
                CDailyMission mission = client.DailyMissionCollection.Get(guid);
                Assert.Equal(2, mission.CurrentValue);
                Assert.False(mission.IsComplete);
                Assert.False(client.HasDailyMissionsToCollect());

                TestClient.Receive(client, new DailyMissionProgressUpdate_FeCl(guid, 3, true));
                Assert.Equal(3, mission.CurrentValue);
                Assert.True(mission.IsComplete);
                Assert.True(client.HasDailyMissionsToCollect());
                Assert.True(client.CueDailyMissions);
                Assert.Equal(client.CurrentDailyMissionsChecksum, client.LastViewedDailyMissions);

                // Progress for a mission the client does not hold changes nothing.
                TestClient.Receive(client, new DailyMissionProgressUpdate_FeCl(new GUID(0x6999), 1, true));
                Assert.Single(client.DailyMissionCollection.DailyAndBreadcrumbMissions);
            }
            finally
            {
                client.DailyMissionCollection = oldCollection;
                client.LastViewedDailyMissions = oldViewed;
                if (created)
                    Object.DestroyImmediate(client.gameObject);
            }
        }

        // Added missions the client's table does not know are passed over; the ones after them
        // still fill the blank slot.
        [Fact]
        public void AddedMissionsAfterAnUnknownOneAreTaken()
        {
            LoadMissions();
            bool created = !ClientController.IsInstantiated;
            ClientController client = created ? new GameObject("ClientController").AddComponent<ClientController>() : ClientController.Instance;
            CDailyMissionCollection oldCollection = client.DailyMissionCollection;
            try
            {
                var state = new SDailyMissionStateCollection { DailyMissions = new List<SDailyMissionState> { new SDailyMissionState(GUID.Invalid) } };
                TestClient.Receive(client, new DailyMissionsReset_FeCl(0, state));
                var added = new List<SDailyMissionState> { new SDailyMissionState(new GUID(0x6999)), new SDailyMissionState(new GUID(WinThree)) };
                TestClient.Receive(client, new DailyMissionsAdded_FeCl(added, System.DateTime.UtcNow));
                Assert.NotNull(client.DailyMissionCollection.Get(new GUID(WinThree)));
            }
            finally
            {
                client.DailyMissionCollection = oldCollection;
                if (created)
                    Object.DestroyImmediate(client.gameObject);
            }
        }
    }
}
