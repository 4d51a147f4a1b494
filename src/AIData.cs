/*
 * Holds the tuning values for a card-game AI and a table of per-card rating overrides. The values
 * cover search depth, scoring weights and think-time limits. The serialized ratingOverrides list
 * is copied into the overrideLookup dictionary by Initialize. Initialize runs after Unity
 * deserialization, after JSON deserialization, and once for the shared Default instance. GetRating
 * reads only that dictionary, so the list has no effect on it until Initialize has run.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using BrisaTec.Ccg;
using static BrisaTec.Util.Json;
using BrisaTec;


namespace BrisaTec.Ccg
{
    [Serializable]
    public class AIData: ISerializationCallbackReceiver, BrisaTec.Util.IJsonSerializeReceiver
    {
        public AIType aiType;
        public int halfDepths = 4;

        // End turn utility.
        public float              scoreIfDead                  = -100000.0f;
        public float              scorePerUnplayableCard       = 0.25f;
        public float              scorePerPlayableCard         = 0.35f;
        public float              scorePerUnknownCard          = 3f;
        public float              scorePerCardInLane           = 1f;
        public float              scorePerCreatureHealthBuff   = 0.25f;
        public float              scorePerCreatureAttackBuff   = 0.25f;
        public float              scorePerEnergy               = 0.1f;
        public float              scorePerOccupiedEnchantment  = 0.5f;

        public float              scorePerHealthM              = 3;
        public float              scorePerHealthP              = 0.5f;
        public float              scorePerHealthB;
        public float              scorePerManaGemM             = 1.1f;
        public float              scorePerManaGemP             = 0.25f;
        public float              scorePerManaGemB             = -0.33f;

        public float              scoreIfOpponentDead          = 100000.0f;
        public float              scorePerOppHealthM           = -2.0f;
        public float              scorePerOppHealthP           = 0.5f;
        public float              scorePerOppHealthB;

        public float              quickKillScoreFactor         = 0.99f;
        public float              aiPruneThreshold             = -100000.0f;

        public bool               considerMoving               = true;

        public long               AIThinkTime                    = 4000;
        public long               AIThinkMin                    = 1000;
        public long               AIThinkThreshold            = 500;
        public long               AIThinkTimeEndTurnBuffer    = 100;
        public long               AIMoveDelay                   = 750;

        [Serializable]
        public struct CardRating
        {
            public BrisaTec.GUID cardguid;
            public float rating;
        }
        /// <summary>
        /// This serialized list is where overrides are stored. Editing it at runtime changes
        /// nothing that GetRating returns until Initialize runs again.
        /// </summary>
        public List<CardRating> ratingOverrides = new List<CardRating>();

        /// <summary>
        /// A cache built from ratingOverrides. It is recreated if null and cleared before each
        /// rebuild, so it holds nothing that the list lacks.
        /// </summary>
        [OmitFromChecksum]
        public Dictionary<BrisaTec.GUID, float> overrideLookup = new Dictionary<BrisaTec.GUID, float>();

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so two entries with the same cardguid make this
        /// fail part-way. A null list leaves the lookup empty.
        /// </summary>
        public void Initialize()
        {
            if (overrideLookup == null)
            {
                overrideLookup = new Dictionary<BrisaTec.GUID, float>();
            }
            overrideLookup.Clear();
            if (ratingOverrides != null)
            {
                for (int i=0; i<ratingOverrides.Count; ++i)
                {
                    overrideLookup.Add(ratingOverrides[i].cardguid, ratingOverrides[i].rating);
                }
            }
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            Initialize();
        }

        public void OnBeforeJsonSerialize(OptionFlags flags)
        {
            OnBeforeSerialize();
        }

        /// <summary>
        /// The JSON callbacks forward to the Unity ones, so both load paths end with the same
        /// rebuilt lookup.
        /// </summary>
        public void OnAfterJsonDeserialize(OptionFlags flags)
        {
            OnAfterDeserialize();
        }

        /// <summary>
        /// An override wins over the card's own value. For example, an override of 2.0 for a card
        /// whose rating is 5.0 returns 2.0, and a card with no entry returns 5.0.
        /// </summary>
        public float GetRating(CardData cardData)
        {
            float rating;
            if (overrideLookup.TryGetValue(cardData.guid, out rating))
            {
                return rating;
            }
            return cardData.rating;
        }

        public static readonly AIData Default = new AIData();

        /// <summary>
        /// The field initializer runs before this body, so Default already exists here. Initialize
        /// gives it a lookup that matches its empty override list.
        /// </summary>
        static AIData()
        {
            Default.Initialize();
        }
    }
}
