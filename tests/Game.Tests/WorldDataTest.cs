using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using Xunit;

namespace Game.Tests
{
    // The shipped world and store tables the start does not load (ApplicationInitialize, see
    // BootTest): each read by its own loader when its job first needs it.
    public class WorldDataTest
    {
        // After the boot, the store catalogue with its display (linked to its SKUs), the login
        // notifications, the name generators of every style, the loading tips and the default
        // player load with no error logged.
        [Fact]
        public void LaterTablesLoadWithNoErrorLogged()
        {
            using (var boot = new BootScope(Start.Program.FindRoot()))
            {
                Assert.True(boot.StepUntil(() => BootScope.ApplicationInitialized));

                Assert.NotNull(StoreDisplayDatabase.Instance.GetByName("CardPackCore").ItemLink);
                Assert.NotEmpty(LoginNotificationDatabase.Instance.byguid);
                Assert.NotEmpty(LoadingTipsPicker.Instance.Tips);
                var rng = new Rng(1);
                foreach (string style in new[] { "vampire", "beast", "demon", "meso", "slavic", "circus", "trollemental", "valkyrie", "muse", "viking", "fey", "holcan" })
                {
                    Assert.False(string.IsNullOrEmpty(NameGenerator.Generate(rng, style, "f", 1)));
                }
                PlayerSaveData player = PlayerSaveData.LoadDefaultPlayer();
                Assert.Equal(Globals.DefaultPlayerPortrait, player.portrait);
                Assert.NotEmpty(player.decks);

                Assert.Empty(boot.Errors);
            }
        }
    }
}
