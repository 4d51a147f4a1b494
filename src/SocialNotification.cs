/*
 * Queues social and tourney notifications and shows them one at a time in a popup panel. The
 * private addNotification overloads turn incoming messages into Node entries (localized or
 * verbatim text, optional icon, glow flag, minimum and maximum display seconds, ticket) and append
 * them to nodes. Each frame, Update loads the front node through updateNode, shows it, and drops
 * it after MaxTime, or after MinTime when another node is waiting. Callers use the ticket to
 * attach a click action, change the text or remove an entry later. Suspend freezes the queue and
 * fades the panel out, and the panel registers with ClientSocialManager either in Initialize or
 * lazily in Update.
 */
using BrisaTec;
using BrisaTec.Ccg;
using BrisaTec.Util;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BrisaTec.Ccg
{
    public class SocialNotification : XPanel
    {
        public UnityEngine.UI.Text Text = null;
        public UnityEngine.UI.Image Icon = null;
        public GameObject Glow = null;
        /// <summary>
        /// Fade duration handed to Hide when a suspension is in force while a node is on screen.
        /// </summary>
        public float SuspendFadeTime;
        public XButton Button = null;

        /// <summary>
        /// Time.time at which the front node was loaded; 0 means nothing is on screen, so the next
        /// Update loads nodes[0].
        /// </summary>
        private float curTime;
        /// <summary>
        /// Time.time of the last Suspend(true), or 0 when not suspended; only whether it is
        /// positive is tested.
        /// </summary>
        private float suspendTime;
        /// <summary>
        /// Set by Initialize or by Update once the panel is registered with ClientSocialManager, so
        /// registration happens once.
        /// </summary>
        private bool registered;

        private Canvas Canvas { get; set; }
 
        protected override void Awake()
        {
            base.Awake();
            Canvas = GetComponentInParent<Canvas>();

            // The panel starts faded and non-interactable; Update shows it only after a node has
            // been loaded.
            Fade(0f, 0f, null, -1f);
            Interactable = false;
        }

        protected override void OnDestroy()
        {
            // Skip unregistering when no manager exists any more.
            if( ClientSocialManager.IsInstantiated)
            {
                ClientSocialManager.Instance.UnregisterPopup(this);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// Registers eagerly and hides at once; if this is never called, Update performs the same
        /// registration when the manager first exists.
        /// </summary>
        public void Initialize()
        {
            gameObject.SetActive(true);
            ClientSocialManager.Instance.RegisterPopup(this);
            registered = true;
            Hide(true);
        }

        protected void Update()
        {
            if(!ClientSocialManager.IsInstantiated)
            {
                return;
            }

            // Lazy registration for panels not set up through Initialize; with nothing queued the
            // panel is hidden straight away.
            if(!registered)
            {
                ClientSocialManager.Instance.RegisterPopup(this);
                registered = true;
                if(nodes.Count == 0)
                {
                    Hide(true);
                }
            }

            if( !XDebug.Verify(Text != null) )
            {
                return;
            }

            if(nodes.Count == 0)
            {
                Hide();
                return;
            }
     
            // A positive curTime means the front node is already displayed; this block decides
            // whether it stays, is re-shown or is dropped.
            if(curTime > 0f)
            {
                // While suspended the current node is kept and the queue does not advance; a
                // fade-out starts only while XPanelFade is disabled, so it is not restarted every
                // frame.
                if(suspendTime > 0f)
                {
                    if(!GetComponent<XPanelFade>().enabled)
                    {
                        Hide(SuspendFadeTime);
                    }
                    return;
                }
     
                // After a suspension ends the panel is still faded out, so show it again once
                // alpha is about zero and no fade is running.
                var fade = GetComponent<XPanelFade>();
                if( XMath.Approximately(Alpha, 0f) && !fade.enabled)
                {
                    Show();
                }

                var elapsed = Time.time - curTime;
                // Keep the node until MaxTime, or only until MinTime if another node is waiting.
                // With MinTime 1.5 and MaxTime 2.5, a lone node stays 2.5 s, while one with a
                // successor queued is dropped at 1.5 s.
                if( elapsed < nodes[0].MaxTime && !(nodes.Count > 1 && elapsed >= nodes[0].MinTime) )
                {
                    return;
                }

                // Dropping the expired node and zeroing curTime lets the code below load the next
                // node in this same frame.
                nodes.RemoveAt(0);
                curTime = 0f;
                if(nodes.Count == 0)
                {
                    return;
                }
            }

            // Start the new front node's clock and fill the widgets. Hide(true) followed by Show
            // makes each node appear anew; while suspended the node is loaded but not shown, and
            // the suspended branch fades it out next frame.
            curTime = Time.time;
            var node = nodes[0];
            updateNode(node);

            if (suspendTime <= 0f)
            {
                Hide(true);
                Show();
            }
        }

        /// <summary>
        /// Copies a node into the widgets: the icon is hidden when the node has none, and the
        /// button is interactable only if OnClick is set at this moment. The lambda reads
        /// node.OnClick when clicked, so a later non-null replacement made through
        /// UpdateNotification or SetNotificationClickAction is the one that runs.
        /// </summary>
        private void updateNode(Node node)
        {
            if(XDebug.Verify(Icon != null))
            {
                if(node.Icon == null)
                {
                    Icon.gameObject.SetActive(false);
                }
                else
                {
                    Icon.gameObject.SetActive(true);
                    Icon.sprite = node.Icon;
                }
            }

            if(XDebug.Verify(Text != null))
            {
                Text.text = node.Text;
            }

            if(XDebug.Verify(Glow != null))
            {
                MonoBehaviourUtil.SetGameObjectActive(Glow, node.ShowGlow);
            }

            if(XDebug.Verify(Button != null))
            {
                if(node.OnClick != null)
                {
                    Interactable = true;
                    Button.SetClickAction( () => { if(node.OnClick != null) { node.OnClick(); } } );
                }
                else
                {
                    Interactable = false;
                }
            }
        }

        /// <summary>
        /// Suspend(true) records the time, after which Update fades the panel out and holds the
        /// queue. Suspend(false) restarts the clock of the node on screen, so it gets its full
        /// MinTime and MaxTime again.
        /// </summary>
        public void Suspend(bool suspend)
        {
            if(suspend)
            {
                suspendTime = Time.time;
            }
            else
            {
                if(curTime > 0f)
                {
                    curTime = Time.time;
                }
                suspendTime = 0f;
            }
        }

        /// <summary>
        /// Dispatches on the message kind; a mismatched object becomes null through the as-cast,
        /// and the typed overload then fails its verification.
        /// </summary>
        public void AddNotification(NetMessage notification, DateTime time, string customText, Action onClick = null)
        {
            switch (notification.EMessage)
            {
                case EMessage.TourneyNotify:    addNotification(notification as TourneyNotify_FeCl, time, customText, onClick);     break;
                case EMessage.SocialNotify:     addNotification(notification as SocialNotify_FeCl, time, customText, onClick);      break;

                default:
                    XDebug.LogWarning("Unhandled notification type");
                    break;
            }
        }

        /// <summary>
        /// Maps each SocialNotify type to a localization key, optional icon, display seconds and
        /// glow. Several types about another player's actions are dropped when that player is
        /// blocked. onClick is not passed into the node; it is attached at the end by looking the
        /// node up through notification.Token.
        /// </summary>
        private void addNotification(SocialNotify_FeCl notification, DateTime time, string customText, Action onClick = null)
        {
            if(!XDebug.Verify(notification != null))
            {
                return;
            }

            switch (notification.Type)
            {
                case SocialNotify.Follow:
                    addNotification(notification.Token, SocialNotify.Follow, null, "SocialNotify_Following", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.Unfollow:
                    addNotification(notification.Token, SocialNotify.Unfollow, null, "SocialNotify_Unfollowing", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.FollowedBy:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    addNotification(notification.Token, SocialNotify.FollowedBy, null, "SocialNotify_FollowedBy", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.Block:
                    addNotification(notification.Token, SocialNotify.Block, null, "SocialNotify_Blocking", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.Unblock:
                    addNotification(notification.Token, SocialNotify.Unblock, null, "SocialNotify_Unblocking", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.Favorite:
                    addNotification(notification.Token, SocialNotify.Favorite, null, "SocialNotify_Favoriting", notification.Other, 0.3f, 2.0f, false);
                    break;

                case SocialNotify.Unfavorite:
                    addNotification(notification.Token, SocialNotify.Unfavorite, null, "SocialNotify_Unfavoriting", notification.Other, 0.3f, 2.0f, false);
                    break;

                case SocialNotify.Login:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    addNotification(notification.Token, SocialNotify.Login, null, "SocialNotify_Login", notification.Other, 1.0f, 2.5f, false);
                    break;

                case SocialNotify.Logout:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    addNotification(notification.Token, SocialNotify.Logout, null, "SocialNotify_Logout", notification.Other, 1.0f, 2.5f, false);
                    break;

                case SocialNotify.EnterGame:
                {
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }

                    // The friend's match type selects the key; for example, Ranked yields
                    // SocialNotify_EnterGameRanked. A relation that is not a ClientSocialFriend,
                    // or a match type without a key, returns early and also skips the click-action
                    // step at the end.
                    var otherfriend = notification.Other as ClientSocialFriend;
                    if(!XDebug.Verify(otherfriend != null))
                    {
                        return;
                    }

                    string textToLocalize = GetMatchTypeFormatString("SocialNotify_EnterGame", otherfriend.MatchType);
                    if(!XDebug.Verify(textToLocalize != null))
                    {
                        return;
                    }
     
                    addNotification(notification.Token, SocialNotify.EnterGame, null, textToLocalize, otherfriend as ClientSocialRelation, 1.5f, 2.5f, false);
                }
                break;

                case SocialNotify.ExitGame:
                {
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification 
                        break;
                    }

                    var otherfriend = notification.Other as ClientSocialFriend;
                    if(!XDebug.Verify(otherfriend != null))
                    {
                        return;
                    }
                    addNotification(notification.Token, SocialNotify.ExitGame, null, "SocialNotify_ExitGame", otherfriend as ClientSocialRelation, 1.5f, 2.5f, false);
                }
                break;

                case SocialNotify.SpectatorEnter:
                    addNotification(notification.Token, SocialNotify.SpectatorEnter, null, "SocialNotify_SpectatorEnter", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.SpectatorLeave:
                    addNotification(notification.Token, SocialNotify.SpectatorLeave, null, "SocialNotify_SpectatorLeave", notification.Other, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.Challenge1v1:
                    // Challenge types use the challenge icon from UI data and glow; received
                    // challenges stay longer, 2.5 to 3.5 s.
                    addNotification(notification.Token, SocialNotify.Challenge1v1, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge1v1", notification.Other, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.Challenge2v2:
                    addNotification(notification.Token, SocialNotify.Challenge2v2, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge2v2", notification.Other, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.Challenge2v2Ally:
                    addNotification(notification.Token, SocialNotify.Challenge2v2Ally, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenge2v2Ally", notification.Other, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.Challenged1v1By:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    
                    addNotification(notification.Token, SocialNotify.Challenged1v1By, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged1v1By", notification.Other, 2.5f, 3.5f, true);
                    break;

                case SocialNotify.Challenged2v2By:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    
                    addNotification(notification.Token, SocialNotify.Challenged2v2By, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged2v2By", notification.Other, 2.5f, 3.5f, true);
                    break;

                case SocialNotify.Challenged2v2AllyBy:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    
                    addNotification(notification.Token, SocialNotify.Challenged2v2AllyBy, GameDatabase.UiData.SocialNotifyChallenge, "SocialNotify_Challenged2v2AllyBy", notification.Other, 2.5f, 3.5f, true);
                    break;

                case SocialNotify.CancelChallenge:
                    addNotification(notification.Token, SocialNotify.CancelChallenge, null, "SocialNotify_CancelChallenge", notification.Other, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.CancelChallengeBy:
                    if( ClientSocialManager.Instance.IsBlocking(notification.Other.AccountId) )
                    {
                        //player has me blocked, don't show notification
                        break;
                    }
                    
                    addNotification(notification.Token, SocialNotify.CancelChallengeBy, null, "SocialNotify_CancelChallengeBy", notification.Other, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.DeclineChallengeBy:
                    addNotification(notification.Token, SocialNotify.DeclineChallengeBy, null, "SocialNotify_DeclineChallengeBy", notification.Other, 1.5f, 2.5f, true);
                    break;
 
                case SocialNotify.AcceptChallengeBy:
                    addNotification(notification.Token, SocialNotify.AcceptChallengeBy, null, "SocialNotify_AcceptChallengeBy", notification.Other, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.ChallengePending:
                    // These three carry caller-supplied text shown verbatim, not a localization
                    // key.
                    addNotification(notification.Token, SocialNotify.ChallengePending, customText, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.MatchInQueue:
                    addNotification(notification.Token, SocialNotify.MatchInQueue, customText, 1.5f, 2.5f, false);
                    break;

                case SocialNotify.MatchOnDeck:
                    addNotification(notification.Token, SocialNotify.MatchOnDeck, customText, 1.5f, 2.5f, true);
                    break;

                case SocialNotify.NotificationBroadcast:
                {
                    if (customText == null)
                    { 
                        break;
                    }

                    // Calculate number of words
                    float minTime = Mathf.Min( 5f + customText.Split().Length / (200f / 60f), 10.0f );
                    // Reading-speed estimate: 200 words per minute is about 3.33 words per second,
                    // added to a 5 s base and capped at 10 s. Split() with no arguments counts
                    // whitespace-separated pieces, empty ones included. For 10 words: min 5 + 3 =
                    // 8 s, max 9.6 s. For 20 words: 11 is capped to 10 s, max 12 s. Since minTime
                    // never exceeds 10, maxTime never exceeds 12.
                    float maxTime = Mathf.Min( minTime * 1.2f, 15f );

                    addNotification(notification.Token, SocialNotify.NotificationBroadcast, customText, minTime, maxTime, true);
                    break;
                }
                case SocialNotify.BeginChallenge:
                case SocialNotify.BeginChallengeBy:
                    // do nothing
                    break;

                default:
                    XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
                    break;
            }

            // Also reached after cases that broke out of the switch without queuing anything; it
            // affects the first queued node with this token, if any.
            SetNotificationClickAction(notification.Token, onClick);
        }

        /// <summary>
        /// Only plain Text is handled, timed by the same word-count formula as broadcasts; a null
        /// text queues nothing.
        /// </summary>
        private void addNotification(TourneyNotify_FeCl notification, DateTime time, string customText, Action onClick = null)
        {
            if( !XDebug.Verify(notification != null) )
            {
                return;
            }

            switch (notification.Type)
            {
                case SocialNotify.Text:
                {
                    if (notification.Text != null)
                    {
                        // Calculate number of words in notification.Text
                        float minTime = Mathf.Min(5f + notification.Text.Split().Length / (200f / 60f), 10.0f);
                        float maxTime = Mathf.Min( minTime * 1.2f, 15f );
                        addNotification(notification.Token, SocialNotify.Text, notification.Text, minTime, maxTime, true);
                    }

                    break;
                }
                default:
                    XDebug.LogError("Unhandled SocialNotify: {0}", notification.Type);
                    break;
            }

            SetNotificationClickAction(notification.Token, onClick);
        }

        /// <summary>
        /// Attaches a click action to the first queued node with this ticket and ignores unknown
        /// tickets. The button picks it up when updateNode loads the node.
        /// </summary>
        public void SetNotificationClickAction(ulong ticket, Action clickAction)
        {
            if( !XDebug.Verify(nodes != null) )
            {
                return;
            }

            var index = nodes.FindIndex(entry => entry.Ticket == ticket);
            if(index < 0 || index >= nodes.Count)
            {
                return;
            }

            nodes[index].OnClick = clickAction;
        }

        /// <summary>
        /// Replaces the text and click action of the first node with this ticket and reports
        /// whether one was found. The widgets are refreshed, and the node's clock restarted, only
        /// when that node is the sole one queued; a displayed front node with others waiting keeps
        /// the text already shown.
        /// </summary>
        public bool UpdateNotification(ulong ticket, string text, Action onClick = null)
        {
            if( !XDebug.Verify(nodes != null) )
            {
                return false;
            }

            var index = nodes.FindIndex(entry => entry.Ticket == ticket);
            if(index < 0 || index >= nodes.Count)
            {
                return false;
            }

            var node = nodes[index];
            node.Text = text;
            node.OnClick = onClick;

            if(index == 0 && nodes.Count == 1)
            {
                curTime = Time.time;
                updateNode(node);
            }

            return true;
        }

        /// <summary>
        /// Removes the first node with this ticket; removing the on-screen node zeroes curTime so
        /// the next Update loads the new front node, or hides the panel if the queue is empty.
        /// </summary>
        public void RemoveNotification(ulong ticket)
        {
            if( !XDebug.Verify(nodes != null) )
            {
                return;
            }

            var index = nodes.FindIndex(entry => entry.Ticket == ticket);
            if(index < 0 || index >= nodes.Count)
            {
                return;
            }
            nodes.RemoveAt(index);

            if(index == 0)
            {
                curTime = 0f;
            }
        }

        /// <summary>
        /// One queued notification. MinTime is how long it stays before a waiting node may replace
        /// it, and MaxTime how long it stays when nothing is waiting, both in seconds of Time.time.
        /// </summary>
        class Node
        {
            public ulong Ticket;
            public Sprite Icon;
            public string Text;

            public float MinTime;
            public float MaxTime;
            public bool ShowGlow;
            public Action OnClick;
        }

        /// <summary>
        /// First-in, first-out queue; index 0 is the node on screen once curTime has been set.
        /// </summary>
        List<Node> nodes = new List<Node>();

        /// <summary>
        /// Queues a localized entry whose format key takes the relation's name as its argument. A
        /// key with no localization is skipped quietly, while a null relation or an empty name
        /// fails verification.
        /// </summary>
        private void addNotification(ulong ticket, SocialNotify type, Sprite icon, string formatStr, ClientSocialRelation csr, float minTime, float maxTime, bool showGlow, Action onClick = null)
        {
            if( !Localization.HasKey(formatStr) )
            {
                // Not all events have localized text for this notification
                return;
            }

            if(!XDebug.Verify(csr != null && !string.IsNullOrEmpty(csr.Name)))
            {
                return;
            }

            var node = new Node();
            node.Ticket = ticket;
            node.Icon = icon;
            node.MinTime = minTime;
            node.MaxTime = maxTime;
            node.Text = Localization.GetFormatted(formatStr, csr.Name);
            node.ShowGlow = showGlow;
            node.OnClick = onClick;
            nodes.Add(node);

            // Activating the object keeps Update running so it can pick up the queue.
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Like the overload above but without a ticket, so Ticket stays 0 and the key is formatted
        /// without a HasKey check.
        /// </summary>
        private void addNotification(SocialNotify type, string formatStr, ClientSocialFriend csr, float minTime, float maxTime, bool showGlow, Action onClick = null)
        {
            if(!XDebug.Verify(csr != null && !string.IsNullOrEmpty(csr.Name)))
            {
                return;
            }

            var node = new Node();
            node.MinTime = minTime;
            node.MaxTime = maxTime;
            node.Text = Localization.GetFormatted(formatStr, csr.Name);
            node.ShowGlow = showGlow;
            node.OnClick = onClick;
            nodes.Add(node);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Queues the text as given with no icon; OnClick starts null and is set afterwards by
        /// ticket.
        /// </summary>
        private void addNotification(ulong ticket, SocialNotify type,  string text, float minTime, float maxTime, bool showGlow, Action onClick = null)
        {
            var node = new Node();
            node.Ticket = ticket;
            node.MinTime = minTime;
            node.MaxTime = maxTime;
            node.Text = text;
            node.ShowGlow = showGlow;
            node.OnClick = null;

            nodes.Add(node);

            gameObject.SetActive(true);
        }

        /// <summary>
        /// Builds a localization key by appending a match-type suffix, for example prefix + "2HG"
        /// for TwoHG. None and any other value yield null, which callers must check.
        /// </summary>
        public static string GetMatchTypeFormatString(string prefix, MatchType matchType)
        {
            switch (matchType)
            {
                case MatchType.Demo:        return prefix + "Demo";
                case MatchType.Story:       return prefix + "Story";
                case MatchType.Practice:    return prefix + "Practice";
                case MatchType.Brawl:       return prefix + "Brawl";
                case MatchType.Gauntlet:    return prefix + "Gauntlet";
                case MatchType.Versus:      return prefix + "Versus";
                case MatchType.Ranked:      return prefix + "Ranked";
                case MatchType.Arena:       return prefix + "Arena";
                case MatchType.TwoHG:       return prefix + "2HG";
                case MatchType.Puzzle:      return prefix + "Puzzle";
                case MatchType.Trials:      return prefix + "Trials";

                case MatchType.None:
                default:
                    return null;
            }
        }
    }
}
