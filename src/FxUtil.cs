/*
 * Keeps an entity's list of persistent or hover FxRoot instances in line with its abilities, and
 * offers helpers to add, find, stop and remove instances by name, plus one-shot playback of
 * FxResourceData. A sync builds the wanted fx names from living abilities and from keywords they
 * match, stops and drops instances that are gone or unwanted, then creates missing ones unless the
 * creature or lane enchantment is in lane -1. Instances are matched by GameObject name, which
 * AddFx sets to the prefab name. Lists are passed by ref because they are created lazily and set
 * to null when emptied.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using BrisaTec.Util;
using Moona;

namespace BrisaTec.Ccg
{
    public static class FxUtil
    {
        /// <summary>
        /// Hover and persistent syncs differ only in which CardAbilityData field supplies the
        /// prefab name.
        /// </summary>
        public static void UpdateHoverFx( Entity entity, SAbilities abilities, ref List<FxRoot> fxs )
        {
            UpdatePersistenceFxInternal( entity, abilities, ref fxs, ( abilityData ) => GetHoverFx( abilityData ) );
        }
                     
        public static void UpdatePersistentFx( Entity entity, SAbilities abilities, ref List<FxRoot> persistentFxs )
        {
            UpdatePersistenceFxInternal( entity, abilities, ref persistentFxs, ( abilityData ) => GetPersistentFx( abilityData ) );
        }

        /// <summary>
        /// Null ability data yields null, which the sync treats as "no fx of its own".
        /// </summary>
        static string GetHoverFx( CardAbilityData abilityData )
        {
            if ( null == abilityData )
                return null;
            return abilityData.HoverFx;
        }
        
        static string GetPersistentFx( CardAbilityData abilityData )
        {
            if ( null == abilityData )
                return null;
            return abilityData.PersistentFx;
        }

        /// <summary>
        /// Works in three passes: collect wanted names, prune the list, then add missing instances.
        /// An entity that is not an IEntity passes null card data to GetAbilities.
        /// </summary>
        static void UpdatePersistenceFxInternal( Entity entity, SAbilities sabilities, ref List<FxRoot> fxs, Func<CardAbilityData, string> getFxPrefab )
        {
            CardData cardData = (entity as IEntity)?.CardData;
            SCardAbility[] abilites = sabilities.GetAbilities( cardData );
            // A null ability array fails Verify and returns before touching the list, so existing
            // fx stay as they are.
            if ( !XDebug.Verify( null != abilites ) )
                return;

            // build a list of what the fx should be
            Dictionary<string, Entity> fxNames = new Dictionary<string, Entity>();
            // Keys are fx names and values are the source entity; a repeated name overwrites, so
            // each fx appears once with the last ability's source.
            foreach ( SCardAbility ability in abilites )
            {
                if ( !ability.IsAlive )
                    continue;
                string fxName = getFxPrefab( ability.Data );
                if( !string.IsNullOrEmpty( fxName ) )
                {
                    fxNames[ fxName ] = GameController.Instance.TryGetObject<Entity>( ability.Source );
                }
                else
                {
                    // Only abilities without their own fx fall back to keywords, and only the
                    // first effect entry of each keyword is examined.
                    foreach( var keyword in CardEffect.KeywordList ) // and the same for keywords.
                    {
                        fxName = getFxPrefab( keyword.data );
                        if ( !string.IsNullOrEmpty( fxName ) )
                        {
                            CardEffectFlagSet combinedFlag = keyword.data.effects[ 0 ].Effect.Flags;
                            CardEffect.EffectCache cachedEffect = keyword.data.effects[ 0 ].Effect.CacheIndex;
                            // Shared effect flags pick the keyword's fx; otherwise, if the
                            // keyword's first effect has a cache index, any ability effect with
                            // the same cache index also picks it.
                            if( ( ability.Data.effectFlags & combinedFlag ).HasAnyFlags )
                                fxNames[ fxName ] = GameController.Instance.TryGetObject<Entity>( ability.Source );
                            else if( cachedEffect != CardEffect.EffectCache.None )
                            {
                                // if the cards effects altered to change to a keyword (or just the revert effect in this case)
                                foreach ( CardAbilityData.EffectData effectData in ability.Data.effects )
                                {
                                    if( effectData != null && effectData.Effect != null && effectData.Effect.CacheIndex == cachedEffect )
                                    {
                                        fxNames[ fxName ] = GameController.Instance.TryGetObject<Entity>( ability.Source );
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // remove quills that are no longer needed
            if ( fxs != null )
            {
                // The index only advances when an entry is kept, because RemoveAt shifts the next
                // entry into slot i.
                for ( var i = 0; i < fxs.Count; )
                {
                    // Entries that no longer exist in the scene are dropped along with unwanted
                    // names, after a soft stop.
                    if ( !fxs[ i ].ExistsInScene() || !fxNames.ContainsKey( fxs[ i ].gameObject.name ))
                    {
                        fxs[ i ].StopFx( false );
                        fxs.RemoveAt( i );
                    }
                    else
                        ++i;
                }
                // The list becomes null only when both it and the wanted set are empty; an empty
                // list with wanted names is kept for the additions below.
                if ( 0 == fxs.Count && 0 == fxNames.Count )
                    fxs = null;
            }

            // add new quills, ignore "dying" creatures
            if ( !( (entity is Creature || entity is LaneEnchantment) && entity.IEntity.Lane == -1 ) )
            {
                foreach ( var entry in fxNames )
                {
                    if ( !HasFx( fxs, entry.Key ) )
                    {
                        AddFx( entity, ref fxs, entry.Key, entry.Value );
                    }
                }
            }
        }

        /// <summary>
        /// Instantiates the named prefab, initializes it with the source and this entity, names it
        /// so HasFx and RemoveFx can match it, parents it while keeping its world pose, starts it
        /// and appends it, creating the list if null. A failed load fails Verify and adds nothing.
        /// </summary>
        public static void AddFx( Entity entity, ref List<FxRoot> fxs, string name, Entity source )
        {
            FxRoot quillPrefab = FxRoot.CreateFromResource( name );
            if ( XDebug.Verify( null != quillPrefab ) )
            {
                FxParams fxParams = new FxParams( source, entity );
                quillPrefab.Initialize( fxParams );
                quillPrefab.gameObject.name = name;
                quillPrefab.transform.SetParent( SceneSingleton<GameController>.Instance.CreaturePersistentFxParent, true );

                quillPrefab.StartFx();
                XList.GetAndCreateIfNull( ref fxs ).Add( quillPrefab );
            }
        }

        /// <summary>
        /// Soft-stops every instance and nulls the caller's list; a null list is left as is.
        /// </summary>
        public static void RemoveAllFxs( ref List<FxRoot> fxs )
        {
            if ( fxs != null )
            {
                foreach (FxRoot fx in fxs)
                {
                    fx.StopFx(false);
                }
                fxs = null;
            }
        }

        /// <summary>
        /// A linear scan by GameObject name; a null list has nothing.
        /// </summary>
        public static bool HasFx( List<FxRoot> fxs, string name )
        {
            if ( fxs != null )
            {
                foreach (FxRoot fx in fxs)
                {
                    if (fx.gameObject.name == name)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes only the first instance with this name; returning right after RemoveAt keeps the
        /// index loop correct. hardStop is passed through to StopFx.
        /// </summary>
        public static bool RemoveFx( List<FxRoot> fxs, string name, bool hardStop = false )
        {
            // remove from list first
            if ( fxs != null )
            {
                for ( int i = 0 ; i < fxs.Count ; ++i )
                {
                    if ( fxs[i].gameObject.name == name ) {
                        fxs[i].StopFx( hardStop );
                        fxs.RemoveAt( i );
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Soft-stops and clears the caller's reference, so a repeated call does nothing.
        /// </summary>
        public static void SafeStopFx( ref FxRoot fx )
        {
            if ( fx != null )
            {
                fx.StopFx( false );
                fx = null;
            }
        }
        
        /// <summary>
        /// Both the Moona path and the fx path are tried independently; either, both or neither may
        /// play depending on which paths are set.
        /// </summary>
        public static void Play( FxResourceData fxResourceData, int playerIndex, Vector3 location )
        {
            if( fxResourceData != null )
            {
                tryPlayMoonaFxResourceData(fxResourceData);
                // The FxEntity is built from the player index and location, with zero and one
                // vectors as its remaining arguments.
                tryPlayFxResourceData( fxResourceData, new FxEntity( playerIndex, location, Vector3.zero, Vector3.one ) );
            }
        }

        public static void Play( FxResourceData fxResourceData, Entity entity )
        {
            if ( fxResourceData != null )
            {
                tryPlayMoonaFxResourceData( fxResourceData );
                tryPlayFxResourceData( fxResourceData, new FxEntity( entity ) );
            }
        }

        private static void tryPlayMoonaFxResourceData(FxResourceData fxResourceData)
        {
            if (XDebug.Verify(fxResourceData != null))
            {
                if (!String.IsNullOrEmpty(fxResourceData.MoonaPath) )
                    MoonaResourceLoader.PlayFromResource(fxResourceData.MoonaPath);
            }
        }

        /// <summary>
        /// The same FxEntity serves as both source and target of the new FxParams; the returned
        /// root is not kept.
        /// </summary>
        private static void tryPlayFxResourceData(FxResourceData fxResourceData, FxEntity fxEntity )
        {
            if ( XDebug.Verify( fxResourceData != null ) )
            {
                if ( !String.IsNullOrEmpty( fxResourceData.FxPath ) )
                    FxRoot.PlayFromResource( fxResourceData.FxPath, new FxParams( fxEntity, fxEntity ) );
            }
        }
    }
}
