using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;
using Xunit;

namespace Game.Tests
{
    // The account jobs against the game server stand-in, through ClientController as
    // ApplicationInitialize creates it.
    public class AccountTest
    {
        // J2: a new guest account is made by the server; the login gets the player data built from it.
        [Fact]
        public void NewGuestLogsInAndGetsPlayerData()
        {
            using (var server = new TestServer())
            using (var client = new TestClient(server))
            {
                client.LoginAsNewGuest();
                ClientController controller = client.Client;
                Assert.True(controller.IsLoggedIn);
                Assert.True(controller.PlayerData.IsGuestAccount);
                Assert.True(controller.AccountId.IsValid);
                Assert.Equal(controller.AccountId, DBID.TryParse(UnityEngine.PlayerPrefs.GetString("GuestAccountId"), out DBID id) ? id : DBID.Invalid);
                Assert.NotNull(controller.GameSettings);
                Assert.StartsWith(server.Url, controller.GameSettings.CrashReportHost);
            }
        }
    }
}
