// Stands in for the game server: one player account, held in memory. The player's state is the
// game's own PlayerData (sent as PlayerDataMessage); the login fields are the server's own.
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class Account
    {
        public DBID Id;
        public PlayerData Data;

        // Login: the e-mail is Data.Email; a guest has only its id and password.
        public string Password;
        public string LoginToken;                             // the ValidationToken a remembered login sends back
        public int TwoFactorCode;                             // 0: no two-factor
        public int BirthYear;
        public bool MarketingOptIn;

        public bool IsGuest
        {
            get { return Data.IsGuestAccount; }
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", Id, Data.Email ?? Data.Name);
        }
    }
}
