using System;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    // The social jobs against the game server stand-in, through ClientController as
    // ApplicationInitialize creates it and its ClientSocialManager; the other player is a plain
    // connection of the test (Peer, OnlineTest.cs).
    public class SocialTest
    {
        // The client finds the other player, follows, challenges; the challenge accepted goes to
        // the queue and puts both on deck; the player's challenge back is accepted with the starter
        // deck; then the client blocks the player, who can no longer find or follow the client.
        [Fact]
        public void PlayerIsFoundFollowedChallengedAndBlocked()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController c = client.Client;
                ClientSocialManager social = ClientSocialManager.Instance;
                using (var peer = new Peer(c))
                {
                    TestClient.Step(() => c.Social != null, "the social graph");
                    SocialFindPlayerResults_FeCl found = null;
                    ulong token = c.RegisterMessageHandler(null, (message, context) => found = message as SocialFindPlayerResults_FeCl);
                    c.Send(new SocialFindPlayer_ClFe(token, peer.Data.Name.ToLowerInvariant(), 20, true));
                    TestClient.Step(() => found != null, "the players found");
                    Assert.Equal(new[] { peer.Id }, found.Results.Select(r => r.AccountId));

                    social.Follow(peer.Data.Name, peer.Id, peer.Data.Portrait, DateTime.UtcNow, MatchType.None, DBID.Invalid);
                    TestClient.Step(() => c.Social.IsFollowing(peer.Id), "the follow");
                    Assert.Equal(c.AccountId, peer.Expect<SocialAction_FeCl>(m => m.Action == SocialAction.FollowedBy).Other.AccountId);
                    Assert.True(social.CanChallenge(peer.Id));

                    social.Challenge(SocialAction.Challenge1v1, peer.Data.Name, peer.Id, peer.Data.Portrait);
                    TestClient.Step(() => social.IsChallenging(peer.Id), "the challenge");
                    Challenge challenge = c.Social.CurrentChallenge;
                    SocialAction_FeCl challenged = peer.Expect<SocialAction_FeCl>(m => m.Action == SocialAction.Challenge1v1By);
                    Assert.Equal(challenge.MatchGroupId, challenged.GameId);
                    Assert.Equal(c.AccountId, peer.Expect<SocialChallengeStateUpdate_FeCl>().ChallengerId);
                    peer.Send(new SocialAction_ClFe(5, c.AccountId, SocialAction.AcceptChallenge, challenged.GameId));
                    peer.Expect<SocialActionAcceptChallenge_FeCl>(m => m.Token == 5);
                    TestClient.Step(() => challenge.Slots.Single().Accepted, "the challenge accepted");

                    // As the casual panel queues a challenge (CasualBasePanel.enterMatchQueueChallenge).
                    c.Send(new QueueChallengeGame_ClFe(c.GetResponseToken(), challenge.MatchGroupId));
                    Assert.Equal(challenge.MatchGroupId, peer.Expect<QueueChallengeGame_FeCl>().MatchGroupId);
                    MatchOnDeck_FeCl onDeck = peer.Expect<MatchOnDeck_FeCl>();
                    TestClient.Step(() => c.IsMatchOnDeck && c.Social.CurrentChallenge == null, "the challenge's match on deck");
                    Assert.Equal(onDeck.GameId, c.MatchOnDeckGameId);
                    Assert.Equal(MatchType.Versus, c.MatchQueueMatchType);
                    c.CancelMatchQueue();
                    peer.Expect<MatchOnDeckUpdate_FeCl>(m => m.PlayerTotal == 0 && m.ReturnToQueue);

                    // The player challenges the client, who accepts as the community panel does: the
                    // new player's starter deck is usable.
                    peer.Send(new SocialAction_ClFe(8, c.AccountId, SocialAction.Challenge1v1));
                    TestClient.Step(() => social.IsBeingChallengedBy(peer.Id), "the challenge from the player");
                    Assert.True(c.IsEquippedDeckUsable);
                    // The menu the panel is in (awake, its Start not run): the coin warning's parent.
                    new GameObject("MainMenu2").AddComponent<MainMenu2>().gameObject.SetActive(false);
                    social.AcceptChallenge(peer.Id);
                    peer.Expect<SocialAction_FeCl>(m => m.Action == SocialAction.AcceptChallengeBy);

                    social.Block(peer.Data.Name, peer.Id, peer.Data.Portrait, DateTime.UtcNow);
                    TestClient.Step(() => c.Social.IsBlocking(peer.Id), "the block");
                    Assert.False(c.Social.IsFollowing(peer.Id));
                    peer.Expect<SocialAction_FeCl>(m => m.Action == SocialAction.BlockedBy);
                    peer.Send(new SocialFindPlayer_ClFe(6, c.PlayerName, 20, false));
                    Assert.Empty(peer.Expect<SocialFindPlayerResults_FeCl>(m => m.Token == 6).Results);
                    peer.Send(new SocialAction_ClFe(7, c.AccountId, SocialAction.Follow));
                    Assert.NotNull(peer.Expect<SocialAction_FeCl>(m => m.Token == 7).Error);
                }
            }
        }
    }
}
