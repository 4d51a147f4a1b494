using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The store, redeem codes, packs and the weekly chest against the game server stand-in, through
    // ClientController as ApplicationInitialize creates it. A new guest starts from the shipped
    // DefaultPlayer (200 gold, no mythril, no packs).
    public class EconomyTest
    {
        const ulong CorePack = 0x1010000000000001, Mythril100 = 0x1010000000000002;

        static PurchaseResult buy(ClientController client, Currency currency, ulong sku, int count)
        {
            PurchaseResult result = null;
            client.BuyStoreItem(currency, new GUID(sku), count, r => result = r);
            TestClient.Step(() => result != null, "the purchase");
            return result;
        }

        // A pack bought with gold takes its price and lands in the inventory; more than the
        // gold pays for is refused and changes nothing; real money goes to the payment handler,
        // which refuses it: the server answers its payment config with the provider unavailable (a
        // registered player, as guests may not pay at all).
        [Fact]
        public void StoreSellsForGoldOnly()
        {
            using (var server = new TestServer("--account", "buyer@example.com:secret"))
            using (var client = new TestClient(server))
            {
                client.LoginWithPassword("buyer@example.com", "secret");
                ClientController controller = client.Client;
                PaymentHandler handler = controller.PaymentHandler;
                TestClient.Step(() => handler.PaymentConfig != null, "the payment config");
                Assert.False(handler.IsPaymentProviderAvailable);
                int gold = controller.Gold;
                int packs = controller.Inventory.Count;
                StoreSkuData pack = StoreSkuDatabase.Instance.Get(new GUID(CorePack), "test");

                Assert.Equal(PurchaseResult.ResolutionT.Succeeded, buy(controller, Currency.Gold, CorePack, 1).Resolution);
                TestClient.Step(() => controller.Gold == gold - pack.GetPrice(Currency.Gold) && controller.Inventory.Count == packs + 1, "the new balance and the pack");
                Assert.Equal(Item.CoreBoosterPack, controller.Inventory.Items.Last().ItemTypeGuid);

                PurchaseResult refused = buy(controller, Currency.Gold, CorePack, controller.Gold / pack.GetPrice(Currency.Gold) + 1);
                Assert.Equal(PurchaseResult.ResolutionT.Failed, refused.Resolution);
                Assert.Equal("Store_NotEnoughGold", refused.Error);

                int mythril = controller.Mythril;
                PurchaseResult usd = buy(controller, Currency.RealMoney, Mythril100, 1);
                Assert.Equal(PurchaseResult.ResolutionT.Failed, usd.Resolution);
                Assert.Equal(PaymentHandler.DisabledError, usd.Error);
                Assert.Equal(mythril, controller.Mythril);
                Assert.Equal(gold - pack.GetPrice(Currency.Gold), controller.Gold);
                Assert.Equal(packs + 1, controller.Inventory.Count);
            }
        }

        // A code the server was given redeems once for its rewards; the second time it is
        // refused, as is a code it does not know.
        [Fact]
        public void CodeRedeemsOnce()
        {
            using (var server = new TestServer("--code", "WELCOME=Gold:100,Essence:50"))
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                int gold = controller.Gold;

                (string, Rewards) redeem(string code)
                {
                    string error = "none";
                    Rewards rewards = null;
                    controller.RedeemCode(code, (e, r) => { error = e; rewards = r; });
                    TestClient.Step(() => error != "none", "the redeemed code");
                    return (error, rewards);
                }

                (string error, Rewards rewards) = redeem("WELCOME");
                Assert.Null(error);
                Assert.Contains(rewards, r => r.type == Rewards.Type.Gold && r.value.iValue == 100);
                TestClient.Step(() => controller.Gold == gold + 100 && controller.Essence == 50, "the rewards");

                Assert.Equal("RedemptionCodeAlreadyRedeemed", redeem("WELCOME").Item1);
                Assert.Equal("RedemptionCodeInvalid", redeem("NOSUCHCODE").Item1);
                Assert.Equal(gold + 100, controller.Gold);
            }
        }

        // A pack from the inventory opens through the loot table into the collection, and the
        // inventory no longer holds it.
        [Fact]
        public void PackOpensIntoTheCollection()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                server.Command("grant " + controller.AccountId.value + " CoreBoosterPack:1");
                client.Client.GetInventory(true);
                TestClient.Step(() => controller.Inventory.Items.Any(i => i.ItemTypeGuid == Item.CoreBoosterPack), "the pack");
                uint cards = controller.Collection.Count;

                List<GUID> opened = null;
                string error = null;
                controller.OpenPack(Item.CoreBoosterPack, (c, e) => { opened = c; error = e; }, 0);
                TestClient.Step(() => opened != null || error != null, "the opened pack");
                Assert.Null(error);
                Assert.NotEmpty(opened);
                Assert.All(opened, c => Assert.NotNull(CardDatabase.Instance.GetCardData(c)));
                Assert.Equal(cards + (uint)opened.Count, controller.Collection.Count);
                Assert.All(opened, c => Assert.True(controller.Collection.GetIsNew(c)));
                TestClient.Step(() => !controller.Inventory.Items.Any(i => i.ItemTypeGuid == Item.CoreBoosterPack), "the inventory without the pack");

                Assert.IsType<CollectionDataMessage>(CollectionServerTest.Ask(controller, token => new GetCollectionMessage(token)));
                Assert.Equal(cards + (uint)opened.Count, controller.Collection.Count);
            }
        }

        // With the emblems it costs, the weekly chest opens once from its tile (the open
        // button of WeeklyChestMission): rewards shown, its cards in the collection as the server
        // has it, the open time and the emblems taken; at once again it is on cooldown, and the
        // refusal leaves the emblems as the server has them.
        [Fact]
        public void WeeklyChestOpens()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                int cost = controller.GameSettings.WeeklyChestEmblemCost;
                server.Command("grant " + controller.AccountId.value + " Emblem:" + cost);
                TestClient.Step(() => controller.PlayerData.Emblems == cost, "the emblems");
                uint cards = controller.Collection.Count;

                // The overlay canvas and the rewards view's prefab with its gold effect, as the
                // scenes and GameDatabase hold them.
                var overlay = new GameObject("OverlayCamera", typeof(RectTransform), typeof(Canvas));
                overlay.AddComponent<OverlayCamera>().Canvas = overlay.GetComponent<Canvas>();
                var prefabs = new GameObject("Prefabs");
                prefabs.SetActive(false);
                GameObject child(string name, GameObject parent)
                {
                    var go = new GameObject(name, typeof(RectTransform));
                    go.transform.SetParent(parent.transform, false);
                    return go;
                }
                RewardsController view = child("RewardsController", prefabs).AddComponent<RewardsController>();
                view.Fireworks = child("Fireworks", view.gameObject);
                GameDatabase.Instance.prefabs.RewardsController = view;
                RewardGold gold = child("RewardGold", prefabs).AddComponent<RewardGold>();
                gold.Animator = gold.gameObject.AddComponent<Animator>();
                gold.AmountText = gold.gameObject.AddComponent<TMPro.TextMeshProUGUI>();
                gold.CoinText = child("Coin", gold.gameObject).AddComponent<TMPro.TextMeshProUGUI>();
                GameDatabase.Instance.prefabs.RewardGoldFx = gold;

                var tile = new GameObject("WeeklyChestMission", typeof(RectTransform));
                tile.SetActive(false);
                WeeklyChestMission mission = tile.AddComponent<WeeklyChestMission>();
                mission.OpenButton = tile.AddComponent<UnityEngine.UI.Button>();
                tile.SetActive(true);
                mission.OpenButton.onClick.Invoke();
                TestClient.Step(() => controller.PlayerData.Emblems == 0, "the chest");
                Assert.True(RewardsController.IsInstantiated);
                Assert.True(controller.PlayerData.WeeklyChestLastOpen > System.DateTime.UtcNow.AddMinutes(-5));
                uint opened = controller.Collection.Count;
                Assert.True(opened > cards);
                Assert.IsType<CollectionDataMessage>(CollectionServerTest.Ask(controller, token => new GetCollectionMessage(token)));
                Assert.Equal(opened, controller.Collection.Count);

                Rewards rewards = null;
                string error = "none";
                controller.OpenWeeklyChest((r, e) => { rewards = r; error = e; });
                TestClient.Step(() => error != "none", "the chest again");
                Assert.Equal("WeeklyChestOnCooldown", error);
                Assert.Null(rewards);
                Assert.Equal(0, controller.PlayerData.Emblems);
                Assert.Empty(client.Errors);
            }
        }
    }
}
