using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class RewardsTest
    {
        // The rewards the server sends after a pack, a level or a claim. The server has
        // already applied currencies (they come as property changes); new cards are added to the
        // collection once, only while the collection still holds the count the server saw, and a
        // cardback already held is marked as granting nothing.
        [Fact]
        public void ServerRewardsAddCardsOnceAndCurrencyComesAsPropertyChange()
        {
            TestCards.Load();
            bool created = !ClientController.IsInstantiated;
            ClientController client = created ? new GameObject("ClientController").AddComponent<ClientController>() : ClientController.Instance;
            PlayerData player = client.PlayerData;
            CardCollection oldCollection = player.Collection;
            int oldGold = player.Gold;
            var golds = new List<int>();
            PropertyChangeResponseTable.MessageHandler<int> onGold = (property, value) => golds.Add(value);
            try
            {
                player.Collection = new CardCollection();
                player.Gold = 100;
                var grunt = new GUID(TestCards.Grunt);
                var cardback = new GUID(0x7001);

                var rewards = new Rewards();
                rewards.AddGold(300);
                rewards.AddCards(grunt, 2, false);
                rewards.AddCardback(cardback);
                Assert.True(client.ApplyRewards(rewards));
                Assert.Equal(100, player.Gold);
                Assert.Equal(2u, player.Collection.GetCardCount(grunt));
                Assert.True(player.Collection.GetIsNew(grunt));
                Assert.Contains(cardback, player.UnlockedCardbacks);

                // The same rewards again (a resent reply) change nothing.
                client.ApplyRewards(rewards);
                Assert.Equal(2u, player.Collection.GetCardCount(grunt));
                Assert.Equal(0, rewards[2].value.iValue);

                client.RegisterPropertyChangeHandler(Property.Gold, onGold);
                TestClient.Receive(client, new PropertyChange_FeCl<int>(Property.Gold, 400));
                Assert.Equal(400, player.Gold);
                Assert.Equal(400, golds[golds.Count - 1]);
            }
            finally
            {
                client.UnregisterPropertyChangeHandler(Property.Gold, onGold);
                player.Collection = oldCollection;
                player.Gold = oldGold;
                player.UnlockedCardbacks.Remove(new GUID(0x7001));
                if (created)
                    Object.DestroyImmediate(client.gameObject);
            }
        }
    }
}
