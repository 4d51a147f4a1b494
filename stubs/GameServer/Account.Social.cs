// Stands in for the game server: a player's social graph, which PlayerData has no field for. The
// followers of an account are the accounts that follow it; the graph the client gets
// (ClientSocial) is built from these sets when it is sent.
using System;
using System.Collections.Generic;
using BrisaTec;

namespace GameServer
{
    public partial class Account
    {
        public readonly HashSet<DBID> Following = new HashSet<DBID>();
        public readonly HashSet<DBID> Favorites = new HashSet<DBID>();
        public readonly HashSet<DBID> Blocking = new HashSet<DBID>();
        public DateTime LastOnline;
    }
}
