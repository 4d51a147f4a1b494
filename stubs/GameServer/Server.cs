// Stands in for the game server: the state of the whole server (accounts, live sessions) and the
// table of message handlers. Kept in memory only; each part of the server registers its handlers
// in its own Register* method (Server.Account.cs, Server.Games.cs, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using BrisaTec;
using BrisaTec.Ccg;

namespace GameServer
{
    public partial class Server
    {
        public readonly object Lock = new object();
        public readonly List<Account> Accounts = new List<Account>();
        readonly List<Session> sessions = new List<Session>();
        readonly Dictionary<Type, Action<Session, NetMessage>> handlers = new Dictionary<Type, Action<Session, NetMessage>>();
        readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The command-line options, each "--name value" under its name (without the dashes).
        /// </summary>
        public readonly ILookup<string, string> Options;

        /// <summary>
        /// The plain HTTP base address ("http://127.0.0.1:port") and the secure WebSocket address
        /// ("127.0.0.1:port") the SiteConfig names; set by Program once it listens.
        /// </summary>
        public string HttpUrl;
        public string FrontendAddress;

        public Server(ILookup<string, string> options)
        {
            Options = options;
            RegisterGames();
            RegisterAccount();
            RegisterMatches();
            RegisterSocial();
            RegisterCollection();
            RegisterStore();
            RegisterProgress();
        }

        /// <summary>
        /// Live sessions: logged in (or waiting for the client to reconnect) and those still logging
        /// in. Read under Lock.
        /// </summary>
        public IEnumerable<Session> Sessions
        {
            get { return sessions; }
        }

        public Account FindAccount(DBID id)
        {
            return Accounts.Find(a => a.Id == id);
        }

        /// <summary>
        /// The value of a command-line option, or null.
        /// </summary>
        public string Option(string name)
        {
            return Options[name].LastOrDefault();
        }

        /// <summary>
        /// Registers the handler for one client message class; the session's loop calls it under
        /// Lock.
        /// </summary>
        public void On<T>(Action<Session, T> handler) where T : NetMessage
        {
            handlers[typeof(T)] = (session, message) => handler(session, (T)message);
        }

        /// <summary>
        /// Registers a console command (a line on standard input: the name, then its words); it
        /// runs under Lock.
        /// </summary>
        public void OnCommand(string name, Action<string[]> handler)
        {
            commands[name] = handler;
        }

        partial void RegisterAccount();
        partial void RegisterGames();
        partial void RegisterMatches();
        partial void RegisterSocial();
        partial void RegisterCollection();
        partial void RegisterStore();
        partial void RegisterProgress();

        internal void AddSession(Session session)
        {
            sessions.Add(session);
        }

        internal void RemoveSession(Session session)
        {
            sessions.Remove(session);
        }

        /// <summary>
        /// Hands a message to its handler (under Lock); a message no part handles gets the error
        /// the client handles.
        /// </summary>
        internal void Handle(Session session, NetMessage message)
        {
            Console.WriteLine("{0} <- {1}", session, message.GetType().Name);
            Action<Session, NetMessage> handler;
            if (handlers.TryGetValue(message.GetType(), out handler))
            {
                try
                {
                    handler(session, message);
                }
                catch (Exception e)
                {
                    // A fault of the stand-in: logged, and the request gets the error a server fault gives.
                    Console.WriteLine("{0} handling {1} failed: {2}", session, message.GetType().Name, e);
                    session.Error(message, "InternalError");
                }
            }
            else
            {
                session.Error(message, Globals.NotSupportedErrorKey);
            }
        }

        /// <summary>
        /// Runs one line of standard input as a command.
        /// </summary>
        internal void Command(string line)
        {
            string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return;
            }
            Action<string[]> command;
            lock (Lock)
            {
                if (commands.TryGetValue(words[0], out command))
                {
                    Console.WriteLine("command: {0}", line);
                    command(words.Skip(1).ToArray());
                }
                else
                {
                    Console.WriteLine("unknown command: {0}", line);
                }
            }
        }
    }
}
