/*
 * Lets a player pick emotes from a list and shows incoming emotes as text on the player. Init
 * stores the player and, for the local player, fills the scroll list with one item per
 * EmoteClasses entry, using the entry's list index as the item value. When an item is clicked,
 * that index is mapped back to an emote class, a text key is resolved (the player's portrait can
 * override the default), a weighted variant index is chosen, and an EmoteEvent is performed.
 * Perform resolves the key again, applies the portrait's font, size and color, and shows the text
 * unless the emote is muted. Start caches the initial text size and the alternate panel's size and
 * padding.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
    public class Emote : MonoBehaviour
    {
        /// <summary>
        /// Both times are passed to Player.Emote on each shown emote.
        /// </summary>
        public float DisplayTime = 2.0f;
        public float FadeTime = 1.0f;

        /// <summary>
        /// Default size, replaced in Perform by the portrait's EmoteFontSize when that is positive.
        /// </summary>
        public int FontSize = 12;
        public Player Player { get; set; }
        public bool Muted { get; set; }
        public TypogenicText EmoteText;

        public float IntialFontSize { get { return emoteFontSizeInitial; } }
        public Vector2 AltEmoteExtents { get { return altEmoteExtents; } }
        public Vector2 AltEmotePadding { get { return altEmotePadding; } }

        [System.Serializable]
        public class EmoteInfo
        {
            public string Key;
            public EmoteClass Class;

            public EmoteInfo(string key, EmoteClass emoteClass)
            {
                Key = key;
                Class = emoteClass;
            }
        }

        /// <summary>
        /// The order matters: the list index is the value stored on each scroll item and read back
        /// by getClassFromValue. Each Key builds both the "EmoteClass_" label and the "EmoteText_"
        /// text key. For example, index 3 gives the Thanks class and "EmoteText_Thank".
        /// </summary>
        public static List<EmoteInfo> EmoteClasses = new List<EmoteInfo>()
        {
            new EmoteInfo("Hello", EmoteClass.Greeting),
            new EmoteInfo("Praise", EmoteClass.Praise),
            new EmoteInfo("Diss", EmoteClass.Diss),
            new EmoteInfo("Thank", EmoteClass.Thanks),
            new EmoteInfo("Oops", EmoteClass.Oops),
            new EmoteInfo("Threaten", EmoteClass.Threaten),
            new EmoteInfo("Boast", EmoteClass.Boast)
        };

        public XPanel AltPanel;
        public XScrollList EmoteList;

        float emoteFontSizeInitial;
        Vector2 altEmoteExtents;
        Vector2 altEmotePadding;

        void Start()
        {
            if (XDebug.Verify(EmoteText != null))
                emoteFontSizeInitial = EmoteText.Size;
            
            if (AltPanel != null)
            {
                var altEmoteText = AltPanel.GetComponentInChildren<Text>();
                if (altEmoteText != null)
                {
                    var altRect = AltPanel.RectTransform;
                    var emoteRect = altEmoteText.rectTransform;
                    if (XDebug.Verify(altRect != null && emoteRect != null))
                    {
                        altEmoteExtents = altRect.sizeDelta;
                        // Padding is the panel size minus the text size, so a 200x80 panel holding
                        // 180x60 text gives 20x20.
                        altEmotePadding = altRect.sizeDelta - emoteRect.sizeDelta;
                    }
                }
            }
        }

        public void Init(Player player, bool muted = false)
        {
            if (XDebug.Verify(player != null))
            {
                this.Player = player;
                this.Muted = muted;
                // Only the local player gets a filled pick list. Other players just get the player
                // and mute flag stored.
                if (player.IsLocal && EmoteList != null)
                {
                    EmoteList.Reserve(EmoteClasses.Count);
                    for (int i = 0; i < EmoteClasses.Count; i++)
                    {
                        EmoteList.AddItem(string.Format("EmoteClass_{0}", EmoteClasses[i].Key), i);
                    }

                    EmoteList.OnClick = OnClickItem;
                }
            }
        }

        public void OnClickEmote()
        {
            if (!GameController.Instance.IsLive) 
                return;

            if (XDebug.Verify(EmoteList != null))
            {
                EmoteList.Toggle();
            }
        }

        public void OnClickMute()
        {
            if (!GameController.Instance.IsLive) 
                return;

            // Muting only stops incoming emotes from being shown in Perform, and it can be toggled
            // only while the game is live.
            Muted = !Muted;
        }
        
        static string getKeyFromValue(int value)
        {
            // Returns null when the index is at or past the table's end.
            if (!XDebug.Verify(value < EmoteClasses.Count))
                return null;

            return string.Format("EmoteText_{0}", EmoteClasses[value].Key);
        }

        static EmoteClass getClassFromValue(int value)
        {
            // Indexes at or past the table's end fall back to Greeting.
            if (!XDebug.Verify(value < EmoteClasses.Count))
                return EmoteClass.Greeting;

            return EmoteClasses[value].Class;
        }

        /// <summary>
        /// The table is searched first. GoodGame, PlayAgain and Thinking are not in it and have
        /// fixed keys, and any other class gives null.
        /// </summary>
        static string getKeyFromClass(EmoteClass emoteClass)
        {
            foreach (var e in EmoteClasses)
            {
                if (e.Class == emoteClass)
                {
                    return string.Format("EmoteText_{0}", e.Key);
                }
            }

            switch(emoteClass)
            {
                case EmoteClass.GoodGame:     return "EmoteText_GG";
                case EmoteClass.PlayAgain:    return "EmoteText_PlayAgain";
                case EmoteClass.Thinking:     return "EmoteText_Thinking";
            }

            return null;
        }

        public static string GetEmoteStringKey(GUID portrait, EmoteClass emoteClass)
        {
            string result = getKeyFromClass(emoteClass);

            // The portrait's Emotes array is indexed by the class's integer value. A non-empty
            // entry that exists in Localization replaces the default key.
            if (portrait != GUID.Invalid)
            {
                PlayerPortraitData portraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(portrait);
                if (XDebug.Verify(portraitData != null) &&
                    portraitData.Emotes != null &&
                    portraitData.Emotes.Length > (int)emoteClass)
                {
                    string emoteKey = portraitData.Emotes[(int)emoteClass];
                    if (!string.IsNullOrEmpty(emoteKey))
                    {
                        if (XDebug.Verify(Localization.HasKey(emoteKey)))
                        {
                            result = emoteKey;
                        }
                    }
                }
            }

            return result;
        }

        public void OnClickItem(XScrollListItem item)
        {
            if (XDebug.Verify(EmoteList != null))
            {
                EmoteList.Hide();
                if (XDebug.Verify(this.Player != null))
                {
                    EmoteClass emoteClass = getClassFromValue(item.Value);
                    string key = GetEmoteStringKey(this.Player.PortraitGuid, emoteClass);

                    if (XDebug.Verify(!string.IsNullOrEmpty(key)))
                    {
                        // The chosen variant index goes into the event, and Perform passes that
                        // index to GetWeighted so the same variant is shown.
                        int index = Localization.GetWeightedIndex(key);
                        if (XDebug.Verify(index >= 0))
                        {
                            GamePerformer.Instance.Perform(new EmoteEvent(Player.Index, (int)emoteClass, index));
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns the class that was shown, or EmoteClass.Count when nothing was shown because
        /// there is no player, the emote is muted, or no key was found.
        /// </summary>
        public EmoteClass Perform(int emoteClass, int emoteIndex)
        {
            if (XDebug.Verify(this.Player != null) && !Muted)
            {
                var key = getKeyFromClass((EmoteClass)emoteClass);
                string font = null;
                var fontSize = this.FontSize;
                var color = UnityEngine.Color.white;

                // Override emote string with playable emote for this portrait if it exists
                var portraitData = MTSingleton<WorldDatabase>.Instance.GetPlayerPortrait(Player.PortraitGuid);
                if (XDebug.Verify(portraitData != null))
                {
                    // Also override font/size if available.
                    if (!string.IsNullOrEmpty(portraitData.EmoteFont))
                    {
                        font = portraitData.EmoteFont;
                    }

                    if (portraitData.EmoteFontSize > 0)
                    {
                        fontSize = portraitData.EmoteFontSize;
                    }

                    if (portraitData.Emotes != null
                     && portraitData.Emotes.Length > emoteClass)
                    {
                        var portString = portraitData.Emotes[emoteClass];
                        if (!string.IsNullOrEmpty(portString))
                        {
                            if (XDebug.Verify(Localization.HasKey(portString)))
                            {
                                key = portString;
                            }
                        }
                    }

                    // The color is taken from the portrait whenever portrait data exists, even
                    // when the portrait has no font or size override.
                    color = XColor.FromRgba(portraitData.EmoteColor);
                }

                if (XDebug.Verify(key != null))
                {
                    this.Player.Emote(Localization.GetWeighted(key, emoteIndex), this.DisplayTime, this.FadeTime, fontSize, color, font);
                    return (EmoteClass)emoteClass;
                }
            }

            return EmoteClass.Count;
        }
    }

}
