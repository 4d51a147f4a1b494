// Stands in for the game server: one player account, held in memory. The player's state is the
// game's own PlayerData (sent as PlayerDataMessage); the login fields and what PlayerData has no
// place for are the server's own.
using System;
using System.Collections.Generic;
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class Account
    {
        public DBID Id;
        public PlayerData Data;

        // Login: the e-mail is Data.Email; a guest has its id and password only.
        public string Password;
        public string LoginToken;                             // the ValidationToken a remembered login sends back
        public int TwoFactorCode;                             // 0: no two-factor
        public string VerifyCode;                             // the code of the last verification mail, while pending
        public string PasswordResetCode;                      // the code of the last password reset mail
        public string TwitchId;                               // set once Twitch is linked
        public string TwitchAccessToken;
        public DateTime BirthDate;                            // from the registration form
        public bool MarketingOptIn;

        // What the client reports: its time zone, locale, log lines and onboarding answers.
        public long UtcOffsetMs;
        public string Locale;
        public readonly List<string> Log = new List<string>();
        public readonly Dictionary<string, string> SurveyAnswers = new Dictionary<string, string>();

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
