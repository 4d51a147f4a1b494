/*
 * Checks the store's purchase rules through SStore, using a three-item catalogue written to a
 * temporary resource file: the currency charged, the items granted and the refusals that leave the
 * player untouched. It then checks the client side. ClientController matches a purchase reply to
 * its request by message token and passes it to the caller's callback, and PaymentHandler refuses
 * real-money purchases. Every test calls LoadSkus first so the catalogue is in StoreSkuDatabase
 * before any purchase runs.
 */
using System.Collections.Generic;
using System.IO;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StoreTest
    {
        /// <summary>
        /// Pack costs 100 gold or 10 mythril. MythrilBundle has only a USD price and grants
        /// mythril. MythrilOnlyPack has only a mythril price of 20.
        /// </summary>
        const ulong Pack = 0x5001, MythrilBundle = 0x5002, MythrilOnlyPack = 0x5003;

        // The store catalogue, written as the game's resource file (Resources/GameData/StoreSku.json).
        const string Skus = @"{ ""ByGuid"": {
  ""0x5001"": { ""Guid"": ""0x5001"", ""Name"": ""OnePack"", ""PriceGold"": 100, ""PriceMythril"": 10,
    ""Action"": ""GrantPack"", ""ActionValue"": ""CoreBoosterPack"" },
  ""0x5002"": { ""Guid"": ""0x5002"", ""Name"": ""Mythril50"", ""PriceUsd"": 4.99,
    ""Action"": ""GrantMythril"", ""ActionValue"": ""50"" },
  ""0x5003"": { ""Guid"": ""0x5003"", ""Name"": ""MythrilPack"", ""PriceMythril"": 20,
    ""Action"": ""GrantPack"", ""ActionValue"": ""CoreBoosterPack"" }
} }";

        /// <summary>
        /// Static, so the catalogue file is written and read only once per test run.
        /// </summary>
        static bool loaded;

        // Loads the catalogue through StoreSkuDatabase's own loader, once a run, and puts the data
        // path back as it was.
        static void LoadSkus()
        {
            // Runs before the loaded check, so the cards are loaded on every call.
            TestCards.Load();
            if (loaded)
                return;
            loaded = true;
            string oldDataPath = Application.dataPath;
            string dataPath = Path.Combine(Path.GetTempPath(), "StoreTest-" + Path.GetRandomFileName());
            string dir = Path.Combine(dataPath, "Resources", "GameData");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "StoreSku.json"), Skus);
            EngineHost.SetPaths(dataPath, null);
            try
            {
                // The count is checked while the data path still points at the temporary folder,
                // which is deleted just after, so the database must have read the file by then.
                Assert.Equal(3, MTSingleton<StoreSkuDatabase>.Instance.ByGuid.Count);
            }
            finally
            {
                EngineHost.SetPaths(oldDataPath, null);
                Directory.Delete(dataPath, true);
            }
        }

        static PlayerData Player(int gold, int mythril)
        {
            // Premium holds the mythril balance, and the inventory starts empty so grants can be
            // counted.
            return new PlayerData { Gold = gold, Premium = mythril, Inventory = new Inventory() };
        }

        static PurchaseResult Buy(Currency currency, PlayerData player, ulong sku, int count)
        {
            // The ref message list starts null for each purchase.
            List<NetMessage> messages = null;
            return currency == Currency.Gold
                ? SStore.ProcessPurchaseWithGold(null, player, new GUID(sku), count, false, null, ref messages)
                : SStore.ProcessPurchaseWithMythril(null, player, new GUID(sku), count, false, null, ref messages);
        }

        // Buying packs takes the price once per unit from the paying currency and puts one
        // inventory entry a pack.
        [Fact]
        public void PurchaseChargesThePriceAndGrantsTheItems()
        {
            LoadSkus();
            PlayerData player = Player(250, 30);

            // Two packs at 100 gold: 250 - 200 = 50 gold, and the mythril is untouched.
            PurchaseResult result = Buy(Currency.Gold, player, Pack, 2);
            Assert.Equal(PurchaseResult.ResolutionT.Succeeded, result.Resolution);
            Assert.Equal(50, player.Gold);
            Assert.Equal(30, player.Premium);
            Assert.Equal(2, player.Inventory.Count);
            Assert.All(player.Inventory.Items, item => Assert.Equal(Item.CoreBoosterPack, item.ItemTypeGuid));
            // Each granted pack is its own inventory entry with its own id.
            Assert.NotEqual(player.Inventory.Items[0].DbId, player.Inventory.Items[1].DbId);

            // One mythril-only pack at 20: 30 - 20 = 10 mythril, and the gold stays at 50.
            result = Buy(Currency.Mythril, player, MythrilOnlyPack, 1);
            Assert.Equal(PurchaseResult.ResolutionT.Succeeded, result.Resolution);
            Assert.Equal(50, player.Gold);
            Assert.Equal(10, player.Premium);
            Assert.Equal(3, player.Inventory.Count);
        }

        // A refused purchase leaves the balances and the inventory as they were.
        [Theory]
        [InlineData(Currency.Gold, Pack, 2, 199, 100, "Store_NotEnoughGold")]
        [InlineData(Currency.Mythril, MythrilOnlyPack, 1, 1000, 19, "Store_NotEnoughMythril")]
        [InlineData(Currency.Gold, MythrilOnlyPack, 1, 1000, 100, "Store_NotForSale")]
        [InlineData(Currency.Mythril, MythrilBundle, 1, 1000, 100, "Store_NotForSale")]
        [InlineData(Currency.Gold, Pack, 0, 1000, 100, "Store_InvalidQuantity")]
        [InlineData(Currency.Gold, 0x5999, 1, 1000, 100, Globals.NotFoundErrorKey)]
        public void RefusedPurchaseChangesNothing(Currency currency, ulong sku, int count, int gold, int mythril, string error)
        {
            LoadSkus();
            PlayerData player = Player(gold, mythril);

            // Row by row: 199 gold is short of 2 × 100, and 19 mythril is short of 20. Gold can't
            // buy the mythril-only pack, and mythril can't buy the USD-only bundle. A count of 0
            // is invalid, and 0x5999 is not in the catalogue.
            PurchaseResult result = Buy(currency, player, sku, count);

            Assert.Equal(PurchaseResult.ResolutionT.Failed, result.Resolution);
            Assert.Equal(error, result.Error);
            Assert.Equal(gold, player.Gold);
            Assert.Equal(mythril, player.Premium);
            Assert.Equal(0, player.Inventory.Count);
        }

        // Online, the client asks the server and hands its reply, found by token, to the store's
        // callback; the new balance arrives as a property change. An error reply reaches the
        // callback as a failure to show.
        [Fact]
        public void GoldPurchaseReplyReachesTheStoreCallback()
        {
            LoadSkus();
            // An existing ClientController is reused and left in place; one made here is destroyed
            // in the finally block.
            bool created = !ClientController.IsInstantiated;
            ClientController client = created ? new GameObject("ClientController").AddComponent<ClientController>() : ClientController.Instance;
            // The real gold balance is put back afterwards because the test overwrites it through
            // a property change.
            int oldGold = client.PlayerData.Gold;
            // Replies go in as the client's message loop hands them on while logged in (TestClient.Receive).
            try
            {
                var results = new List<PurchaseResult>();
                // Tokens are handed out in turn: the purchase gets the one after this.
                ulong token = client.RegisterMessageHandler(client, (message, context) => { });
                client.UnregisterMessageHandler(token);

                client.BuyStoreItem(Currency.Gold, new GUID(Pack), 1, results.Add);
                // A success reply with the purchase's token fires the callback, while the balance
                // itself only changes with the property change that follows.
                TestClient.Receive(client, new BuyStoreItemPurchaseResponse_FeCl(token + 1, PurchaseResult.Succeeded));
                TestClient.Receive(client, new PropertyChange_FeCl<int>(Property.Gold, 150));
                Assert.Equal(PurchaseResult.ResolutionT.Succeeded, Assert.Single(results).Resolution);
                Assert.Equal(150, client.PlayerData.Gold);

                client.BuyStoreItem(Currency.Gold, new GUID(Pack), 1, results.Add);
                // The second purchase took the next token, so the error reply carries token + 2
                // and still reaches the callback as a failure. The gold stays at 150.
                TestClient.Receive(client, new ErrorMessage(token + 2, "Store_NotEnoughGold"));
                Assert.Equal(2, results.Count);
                Assert.Equal(PurchaseResult.ResolutionT.Failed, results[1].Resolution);
                Assert.Equal("Store_NotEnoughGold", results[1].Error);
                Assert.True(results[1].ShowError);
                Assert.Equal(150, client.PlayerData.Gold);
            }
            finally
            {
                client.PlayerData.Gold = oldGold;
                if (created)
                    Object.DestroyImmediate(client.gameObject);
            }
        }

        // Real money goes to the payment handler, which refuses while the server has not said the
        // provider is available, and still refuses (not logged in) once it has; the Steam handler
        // behind it answers unpaid because Steam is not running. The store rules never grant it.
        [Fact]
        public void RealMoneyPurchaseIsRefused()
        {
            LoadSkus();
            bool created = !ClientController.IsInstantiated;
            ClientController client = created ? new GameObject("ClientController").AddComponent<ClientController>() : ClientController.Instance;
            // The payment handler is made a child of the client, and its Steam handler field is
            // filled with a bare component instead of a loaded prefab.
            var handlerObject = new GameObject("PaymentHandler");
            handlerObject.transform.SetParent(client.transform);
            PaymentHandler handler = handlerObject.AddComponent<PaymentHandler>();
            handler.SteamPaymentHandlerPrefab = new GameObject("SteamPaymentHandler").AddComponent<SteamPaymentHandler>();
            int mythril = client.PlayerData.Premium;
            try
            {
                var results = new List<PurchaseResult>();
                handler.PurchaseStoreItem(new GUID(MythrilBundle), results.Add);
                // Before any payment config has arrived, the purchase fails with DisabledError.
                Assert.Equal(PaymentHandler.DisabledError, Assert.Single(results).Error);

                // A config message marks Steam as an available provider, so the next refusal comes
                // from further in.
                handler.HandlePaymentConfigMessage(new PaymentConfig_FeCl(0, PaymentProvider.Steam, true, ""));
                Assert.True(handler.IsPaymentProviderAvailable);
                handler.PurchaseStoreItem(new GUID(MythrilBundle), results.Add);
                Assert.Equal(2, results.Count);
                Assert.Equal(PurchaseResult.ResolutionT.Failed, results[1].Resolution);
                Assert.Equal(PaymentHandler.GenericError, results[1].Error);

                Assert.Equal(new[] { "ErrorPaymentSteamInitializing" }, handler.SteamPaymentHandlerPrefab.GetPaymentEnabledErrors());

                PlayerData player = Player(1000, 0);
                List<NetMessage> messages = null;
                // The server-side USD path fails too: the player keeps 0 mythril and the client's
                // own balance is unchanged.
                PurchaseResult usd = SStore.ProcessPurchaseWithUsd(null, player, new GUID(MythrilBundle), 1, false, null, ref messages);
                Assert.Equal(PurchaseResult.ResolutionT.Failed, usd.Resolution);
                Assert.Equal(0, player.Premium);
                Assert.Equal(mythril, client.PlayerData.Premium);
            }
            finally
            {
                // Everything made here is destroyed, but the client only when this test created
                // it.
                Object.DestroyImmediate(handler.SteamPaymentHandlerPrefab.gameObject);
                Object.DestroyImmediate(handlerObject);
                if (created)
                    Object.DestroyImmediate(client.gameObject);
            }
        }
    }
}
