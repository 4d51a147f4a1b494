/*
 * A plain record of login details, with no behaviour: email, player name, account id, portrait and
 * token.
 */
using BrisaTec;
using BrisaTec.Util;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg
{
    public class PersistedLoginInfo
    {
        public string       Email;
        public string       PlayerName;
        public DBID         AccountId;
        public GUID         Portrait;
        public string       Token;
    }
}


// end of file
