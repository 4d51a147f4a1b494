/*
 * Each test opens a TestServer and a TestClient, logs a new guest in, drives its progress with the
 * server's "grant" and "event" console commands, and then steps the client until the pushed state
 * shows on the ClientController before claiming. Claims go either through a registered message
 * handler or through CollectionServerTest.Ask, and each test checks both the reply type and the
 * later change in gold. A second claim of the same reward must come back as an ErrorMessage whose
 * Error names the reason. Both helpers depend on claimLevel applying the rewards inside its own
 * handler, because the daily missions only unlock that way.
 */
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using Xunit;

namespace Game.Tests
{
    // Daily missions, achievements and the level and Maat reward tracks against the game server
    // stand-in, through ClientController as ApplicationInitialize creates it. Progress comes as a
    // game reports it (the server's "event" and "grant" commands).
    public class ProgressTest
    {
        /// <summary>
        /// The GUID values that the tests use to look achievements up in the client's
        /// AchievementCollection.
        /// </summary>
        const ulong Victor = 0x0e10000000000001;
        const ulong Dedicated = 0x0e10000000000002;

        // Claims a level reward as the level slug does: the rewards are applied as the reply is
        // handled, before the server's pushes that follow it.
        static LevelUpRewardClaim_FeCl claimLevel(ClientController client, int level)
        {
            // Stays null until the handler runs, and the Step below waits on exactly that.
            NetMessage reply = null;
            // The token this call returns is placed in the request, so the reply comes to this
            // handler.
            ulong token = client.RegisterMessageHandler(client, (message, context) =>
            {
                reply = message;
                // Only a successful claim carries rewards to apply; an error reply is still
                // stored, and the IsType check at the end then fails the test.
                if (message is LevelUpRewardClaim_FeCl claim)
                    client.ApplyRewards(claim.Rewards);
            });
            client.Send(new LevelUpRewardClaim_ClFe(token, level));
            // Step keeps pumping until the predicate holds; the text names what is being waited
            // for.
            TestClient.Step(() => reply != null, "the level reward");
            return Assert.IsType<LevelUpRewardClaim_FeCl>(reply);
        }

        // Logs a new guest in and unlocks its daily missions with the level 2 reward.
        static ClientController unlockDailyMissions(TestServer server, TestClient client, out string account)
        {
            client.LoginAsNewGuest();
            ClientController controller = client.Client;
            // The commands are plain strings, so the account id goes into them as text.
            account = controller.AccountId.value.ToString();
            // Grants exactly the experience that the world database lists for level 2.
            server.Command("grant " + account + " Experience:" + WorldDatabase.Instance.GetPlayerLevelData(2).Experience);
            // The level only rises once the server's push after the grant has been handled.
            TestClient.Step(() => controller.PlayerLevel == 2, "level 2");
            claimLevel(controller, 2);
            Assert.True(controller.PlayerData.IsDailyMissionsUnlocked);
            // The missions can hold invalid GUIDs until the server sends them, so this waits until
            // every slot has a valid one.
            TestClient.Step(() => controller.DailyMissionCollection.DailyMissions.All(m => m.Guid.IsValid), "the daily missions");
            return controller;
        }

        // Once the missions are unlocked (the level 2 reward) the player has its three daily
        // missions; one is rerolled, and a mission its games complete is claimed for its gold.
        [Fact]
        public void DailyMissionIsRerolledAndClaimed()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                ClientController controller = unlockDailyMissions(server, client, out string account);

                CDailyMission first = controller.DailyMissionCollection.DailyMissions[0];
                GUID rerolled = first.Guid;
                // A reroll is expected to be available before any has been used.
                Assert.True(controller.DailyMissionCollection.IsRerollAvailable(controller.GameSettings, controller.ServerTimeUtc));
                NetMessage reply = null;
                controller.DailyMissionReroll(rerolled, (m, c) => reply = m);
                TestClient.Step(() => reply != null, "the reroll");
                var reroll = Assert.IsType<DailyMissionRerollResponse_FeCl>(reply);
                // The mission in the reply is a new one and replaces slot 0 of the collection.
                Assert.NotEqual(rerolled, reroll.Mission.Guid);
                Assert.Equal(reroll.Mission.Guid, controller.DailyMissionCollection.DailyMissions[0].Guid);
                // Once the reroll has been used, none is available any more.
                Assert.False(controller.DailyMissionCollection.IsRerollAvailable(controller.GameSettings, controller.ServerTimeUtc));

                // Reads slot 0 again, because the reroll replaced the mission held in first.
                CDailyMission mission = controller.DailyMissionCollection.DailyMissions[0];
                string gameEvent = mission.Data.GameScriptEvent.ToString();
                // Sends progress equal to the threshold, which is just enough to complete the
                // mission.
                server.Command("event " + account + " " + gameEvent + " " + mission.Data.Threshold);
                TestClient.Step(() => mission.IsComplete, "the mission to be complete");

                int gold = controller.Gold;
                reply = null;
                controller.ClaimDailyMissionReward(mission.Guid, controller, (m, c) => reply = m);
                TestClient.Step(() => reply != null, "the claim");
                var claim = Assert.IsType<DailyMissionClaimResponse_FeCl>(reply);
                // The reply lists the gold reward, but the balance only changes when a later push
                // arrives, so the next line waits for it.
                Assert.Contains(claim.Rewards, r => r.type == Rewards.Type.Gold && r.value.iValue == mission.Data.RewardGold);
                TestClient.Step(() => controller.Gold == gold + mission.Data.RewardGold, "the gold");
                // A claimed mission is removed from the collection.
                Assert.Null(controller.DailyMissionCollection.Get(claim.Guid));

                reply = null;
                controller.ClaimDailyMissionReward(claim.Guid, controller, (m, c) => reply = m);
                TestClient.Step(() => reply != null, "the second claim");
                // Claiming again by the same GUID fails, because the mission is gone.
                Assert.Equal("DailyMissionNotFound", Assert.IsType<ErrorMessage>(reply).Error);
            }
        }

        // A daily mission completes once: progress past its threshold does not complete it again,
        // so the achievement counting completed daily missions counts it once.
        [Fact]
        public void DailyMissionCompletesOnce()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                ClientController controller = unlockDailyMissions(server, client, out string account);

                // Takes the first mission whose event is not WinMatch.
                CDailyMission mission = controller.DailyMissionCollection.DailyMissions.First(m => m.Data.GameScriptEvent.ToString() != "WinMatch");
                string gameEvent = mission.Data.GameScriptEvent.ToString();
                server.Command("event " + account + " " + gameEvent + " " + mission.Data.Threshold);
                TestClient.Step(() => mission.IsComplete, "the mission to be complete");
                // One more unit past the threshold is still counted: the expected value is
                // threshold + 1.
                server.Command("event " + account + " " + gameEvent + " 1");
                TestClient.Step(() => mission.CurrentValue == mission.Data.Threshold + 1, "the progress past it");
                // The achievement counting completed daily missions went up only once, even though
                // progress passed the threshold.
                Assert.Equal(1, controller.AchievementCollection.Get(new GUID(Dedicated)).Progress);
            }
        }

        // A won match completes the first level of the achievement; its reward is claimed
        // once.
        [Fact]
        public void AchievementRewardIsClaimedOnce()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                GUID victor = new GUID(Victor);
                // A single won match reaches level 1 of this achievement.
                server.Command("event " + controller.AccountId.value + " WinMatch 1");
                TestClient.Step(() => controller.AchievementCollection.Get(victor).LevelCompleted == 1, "the achievement's progress");
                int gold = controller.Gold;

                NetMessage reply = null;
                controller.ClaimAchievementReward(victor, controller, (m, c) => reply = m);
                TestClient.Step(() => reply != null, "the claim");
                Assert.IsType<SuccessMessage>(reply);
                // The claim reply itself is a bare SuccessMessage; the 25 gold and RewardClaimed
                // == 1 arrive afterwards, so both are waited for together.
                TestClient.Step(() => controller.Gold == gold + 25 && controller.AchievementCollection.Get(victor).RewardClaimed == 1, "the reward");

                reply = null;
                controller.ClaimAchievementReward(victor, controller, (m, c) => reply = m);
                TestClient.Step(() => reply != null, "the second claim");
                // The repeated claim is rejected, and the next line checks that it leaves the gold
                // unchanged.
                Assert.Equal("AchievementRewardClaimed", Assert.IsType<ErrorMessage>(reply).Error);
                Assert.Equal(gold + 25, controller.Gold);
            }
        }

        // A level reward is claimed once the level is reached and only once; a Maat reward
        // once the Maat is earned.
        [Fact]
        public void LevelAndMaatRewardsAreClaimed()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                string account = controller.AccountId.value.ToString();
                // Claiming the level 2 reward before the level is reached is rejected.
                Assert.IsType<ErrorMessage>(CollectionServerTest.Ask(controller, token => new LevelUpRewardClaim_ClFe(token, 2)));

                server.Command("grant " + account + " Experience:" + WorldDatabase.Instance.GetPlayerLevelData(2).Experience);
                TestClient.Step(() => controller.PlayerLevel == 2, "level 2");
                int gold = controller.Gold;
                // Uses claimLevel so the rewards are applied as the reply is handled; the level 2
                // reward is 100 gold.
                LevelUpRewardClaim_FeCl level = claimLevel(controller, 2);
                Assert.Equal(2, level.Level);
                Assert.Contains(level.Rewards, r => r.type == Rewards.Type.Gold && r.value.iValue == 100);
                TestClient.Step(() => controller.Gold == gold + 100, "the level's gold");
                // The same level cannot be claimed twice.
                Assert.Equal("ErrorAlreadyClaimed", Assert.IsType<ErrorMessage>(CollectionServerTest.Ask(controller, token => new LevelUpRewardClaim_ClFe(token, 2))).Error);

                // The Maat rank at index 1, whose Maat value is what gets granted below.
                PlayerMaatData rank = WorldDatabase.Instance.GetPlayerMaatData(1);
                // Before the Maat is earned, the claim for index 1 is rejected.
                Assert.IsType<ErrorMessage>(CollectionServerTest.Ask(controller, token => new MaatRewardClaim_ClFe(token, 1)));
                server.Command("grant " + account + " Maat:" + rank.Maat);
                TestClient.Step(() => controller.Maat == rank.Maat, "the Maat");
                gold = controller.Gold;
                // After the grant brings Maat to the rank's value, the claim succeeds, and the
                // reply echoes index 1.
                var maat = Assert.IsType<MaatRewardClaim_FeCl>(CollectionServerTest.Ask(controller, token => new MaatRewardClaim_ClFe(token, 1)));
                Assert.Equal(1, maat.Index);
                // The rank's reward arrives as 50 gold, applied after the reply.
                TestClient.Step(() => controller.Gold == gold + 50, "the rank's gold");
            }
        }
    }
}
