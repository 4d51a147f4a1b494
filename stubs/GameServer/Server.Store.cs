// Stands in for the game server: the store (gold and mythril purchases through the game's SStore
// and SKU actions), real-money purchases (this stand-in takes no payment: every provider answers
// unavailable and a purchase is refused), redeem codes (the table given with --code at start),
// card packs (LootTableDatabase) and the weekly chest (SStoreWeeklyChest).
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;

namespace GameServer
{
    public partial class Server
    {
        /// <summary>
        /// Redeem codes and what each gives ("Gold:100,CoreBoosterPack:1"), from the --code options
        /// ("CODE=items"); a code is taken out once redeemed.
        /// </summary>
        readonly Dictionary<string, string> redeemCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> redeemedCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        partial void RegisterStore()
        {
            foreach (string option in Options["code"])
            {
                int split = option.IndexOf('=');
                if (split > 0)
                {
                    redeemCodes[option.Substring(0, split)] = option.Substring(split + 1);
                }
            }

            On<GetPaymentConfig_ClFe>(onGetPaymentConfig);
            On<PaymentMetricsEvent_ClFe>((session, message) => { });
            On<BuyStoreItemWithGold_ClFe>((session, message) => buyStoreItem(session, message, Currency.Gold, message.StoreSkuGuid, message.Count));
            On<BuyStoreItemWithMythril_ClFe>((session, message) => buyStoreItem(session, message, Currency.Mythril, message.StoreSkuGuid, message.Count));
            On<BuyStoreItemWithSteam_ClFe>((session, message) => session.Send(new BuyStoreItemWithSteamResponse_FeCl(message.Token, 0, PaymentHandler.DisabledError)));
            On<SteamFinalizePurchase_ClFe>((session, message) => session.Send(new SteamFinalizePurchaseResponse_FeCl(message.Token, PaymentHandler.DisabledError)));
            On<RedeemCodeMessage_ClFe>(onRedeemCode);
            On<OpenPack_ClFe>(onOpenPack);
            On<WeeklyChestOpen_ClFe>(onWeeklyChestOpen);
        }

        void onGetPaymentConfig(Session session, GetPaymentConfig_ClFe message)
        {
            session.Send(new PaymentConfig_FeCl(message.Token, message.PaymentProvider, false, null));
        }

        void buyStoreItem(Session session, NetMessage message, Currency currency, GUID sku, int count)
        {
            var progress = new AccountProgress(this, session.Account);
            int gold = progress.Player.Gold;
            int mythril = progress.Player.Premium;
            int items = progress.Player.Inventory.Count;
            PurchaseResult result = currency == Currency.Gold
                ? SStore.ProcessPurchaseWithGold(SettingsHandle.ServerSettings, progress.Player, sku, count, false, progress.Rewards, ref progress.Updates)
                : SStore.ProcessPurchaseWithMythril(SettingsHandle.ServerSettings, progress.Player, sku, count, false, progress.Rewards, ref progress.Updates);
            if (result.Resolution == PurchaseResult.ResolutionT.Succeeded)
            {
                if (result.Rewards != null)
                {
                    progress.Apply(result.Rewards, "Store_" + sku);
                }
                if (progress.Player.Gold != gold)
                {
                    XList.GetAndCreateIfNull(ref progress.Updates).Add(new PropertyChange_FeCl<int>(Property.Gold, progress.Player.Gold));
                }
                if (progress.Player.Premium != mythril)
                {
                    XList.GetAndCreateIfNull(ref progress.Updates).Add(new PropertyChange_FeCl<int>(Property.Mythril, progress.Player.Premium));
                }
                if (progress.Player.Inventory.Count != items)
                {
                    XList.GetAndCreateIfNull(ref progress.Updates).Add(new InventoryGetResponse_FeCl(0, progress.Player.Inventory));
                }
            }
            progress.Send(new BuyStoreItemPurchaseResponse_FeCl(message.Token, result));
            progress.Finish(session);
        }

        void onRedeemCode(Session session, RedeemCodeMessage_ClFe message)
        {
            string items;
            string code = message.Code != null ? message.Code.Trim() : string.Empty;
            if (redeemedCodes.Contains(code))
            {
                session.Send(new RedeemCodeResponseMessage_FeCl(message.Token, "RedemptionCodeAlreadyRedeemed"));
                return;
            }
            Rewards rewards = redeemCodes.TryGetValue(code, out items) ? ParseRewards(items) : null;
            if (rewards == null)
            {
                session.Send(new RedeemCodeResponseMessage_FeCl(message.Token, "RedemptionCodeInvalid"));
                return;
            }
            redeemedCodes.Add(code);
            var progress = new AccountProgress(this, session.Account);
            progress.Apply(rewards, "RedeemCode_" + code);
            progress.Send(new RedeemCodeResponseMessage_FeCl(message.Token, rewards));
            progress.Finish(session);
        }

        /// <summary>
        /// Opens one pack of the type from the inventory: its cards (LootTableDatabase.OpenPack) go
        /// into the collection, and the inventory is pushed again.
        /// </summary>
        void onOpenPack(Session session, OpenPack_ClFe message)
        {
            var progress = new AccountProgress(this, session.Account);
            Inventory inventory = progress.Player.Inventory;
            Item pack = inventory.Items.Find(i => i.ItemTypeGuid == message.PackType && i.Quantity > 0);
            if (pack == null)
            {
                session.Send(new OpenPackResponse_FeCl(message.Token, null, Globals.NotFoundErrorKey));
                return;
            }
            string lootTable;
            // A stack of packs is one item: each pack of it gets its own roll.
            List<GUID> cards = LootTableDatabase.OpenPack(SettingsHandle.ServerSettings, progress.Player, pack.DbId, pack.ItemTypeGuid, out lootTable, 0,
                new Rng((uint)pack.DbId.value + (uint)pack.Quantity));
            if (cards == null)
            {
                session.Send(new OpenPackResponse_FeCl(message.Token, null, "InternalError"));
                return;
            }
            if (--pack.Quantity <= 0)
            {
                inventory.Items.Remove(pack);
            }
            var rewards = new Rewards();
            foreach (GUID card in cards)
            {
                rewards.AddCards(card, 1, false);
            }
            progress.Apply(rewards, "OpenPack_" + lootTable);
            progress.Send(new OpenPackResponse_FeCl(message.Token, cards, null));
            XList.GetAndCreateIfNull(ref progress.Updates).Add(new InventoryGetResponse_FeCl(0, inventory));
            progress.Finish(session);
        }

        void onWeeklyChestOpen(Session session, WeeklyChestOpen_ClFe message)
        {
            var progress = new AccountProgress(this, session.Account);
            WeeklyChestOpenResponse_FeCl response = progress.Player.StoreWeeklyChest.OpenChest(SettingsHandle.ServerSettings, progress.Player);
            response.Token = message.Token;
            if (response.Error == null)
            {
                progress.Apply(response.Rewards, "WeeklyChest");
                XList.GetAndCreateIfNull(ref progress.Updates).Add(new PropertyChange_FeCl<int>(Property.Emblems, progress.Player.Emblems));
            }
            progress.Send(response);
            progress.Finish(session);
        }
    }
}
