/*
 * Tracks a card's style flags and decides which highlight objects show. Start builds a map from
 * each assigned Highlight to the union of the flags it serves, so one object shared by several
 * exclusive slots receives all of them. Every flag change or EnableHighlights write then
 * recomputes a single visible set and gives each mapped object its share of it. Before Start the
 * map is empty, so flag changes alter nothing on screen, but Start reapplies the current flags.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BrisaTec.Ccg
{
    public class HighlightSelector : MonoBehaviour
    {
        [Header("Stackable Highlights (Not Shareable)")]
        public Highlight SelectedHighlight;

        [Header("Mutually Exclusive Highlights (They CAN reference same highlight object.)")]
        public Highlight ActionableHighlight;
        public Highlight BurningHighlight;
        public Highlight CastingHighlight;
        public Highlight TargetableHighlight;
        public Highlight TargetedHighlight;

        public bool EnableHighlights
        {
            get { return _enableHighlights; }
            set { _enableHighlights = value; UpdateVisibleHighlights(); }
        }

        public HighlightStyleFlags HighlightStyleFlags { get; private set; }

        /// <summary>
        /// Only the bits in styleFlags change and the others are kept. For example,
        /// Selected|Casting with (Casting, false) leaves Selected.
        /// </summary>
        public void EnableFlags( HighlightStyleFlags styleFlags, bool enableOrDisable )
        {
            if ( enableOrDisable )
            {
                SetFlags( HighlightStyleFlags | styleFlags );
            }
            else
            {
                SetFlags( HighlightStyleFlags & ~styleFlags);
            }
        }

        public void SetFlags( HighlightStyleFlags newStyleFlags )
        {
            // An unchanged value skips the refresh, so repeated calls with the same flags cost
            // nothing.
            if ( HighlightStyleFlags != newStyleFlags )
            {
                HighlightStyleFlags = newStyleFlags;
                UpdateVisibleHighlights();
            }
        }

        public void ClearFlags()
        {
            SetFlags( HighlightStyleFlags.None );
        }

        public void Start()
        {
            RebuildHighlightFlagsMap();
            UpdateVisibleHighlights();
        }

        void RebuildHighlightFlagsMap()
        {
            AddToHighlightFlagsMap( ActionableHighlight, HighlightStyleFlags.Actionable );
            AddToHighlightFlagsMap( BurningHighlight, HighlightStyleFlags.Burning );
            AddToHighlightFlagsMap( CastingHighlight, HighlightStyleFlags.Casting );
            AddToHighlightFlagsMap( SelectedHighlight, HighlightStyleFlags.Selected );
            AddToHighlightFlagsMap( TargetableHighlight, HighlightStyleFlags.Targetable );
            AddToHighlightFlagsMap( TargetedHighlight, HighlightStyleFlags.Targeted );
        }

        void AddToHighlightFlagsMap(
            Highlight          highlight,
            HighlightStyleFlags addHighlightFlag )
        {
            // An unassigned slot stays out of the map, so its flag never shows anything.
            if ( null == highlight )
                return;

            var existingHighlightFlags = HighlightStyleFlags.None;
            // On a miss TryGetValue leaves None, so a highlight's first flag is OR'd onto None. A
            // highlight shared by Actionable and Casting ends up mapped to Actionable|Casting.
            highlightFlagsMap.TryGetValue( highlight, out existingHighlightFlags );

            highlightFlagsMap[ highlight ] = existingHighlightFlags | addHighlightFlag;
        }

        void UpdateVisibleHighlights()
        {
            var visibleHighlights = HighlightStyleFlags.None;

            // When highlights are disabled the visible set stays None, and every mapped highlight
            // is turned off rather than left as it was.
            if ( _enableHighlights )
            {
                // At most one exclusive flag is shown, in the priority Burning, Targeted,
                // Targetable, Casting, Actionable. For example, Casting|Targetable shows only
                // Targetable.
                if ( ( HighlightStyleFlags & HighlightStyleFlags.Burning ) != 0 )
                {
                    visibleHighlights |= HighlightStyleFlags.Burning;
                }
                else if ( ( HighlightStyleFlags & HighlightStyleFlags.Targeted ) != 0 )
                {
                    visibleHighlights |= HighlightStyleFlags.Targeted;
                }
                else if ( ( HighlightStyleFlags & HighlightStyleFlags.Targetable ) != 0 )
                {
                    visibleHighlights |= HighlightStyleFlags.Targetable;
                }
                else if ( ( HighlightStyleFlags & HighlightStyleFlags.Casting ) != 0 )
                {
                    visibleHighlights |= HighlightStyleFlags.Casting;
                }
                else if ( ( HighlightStyleFlags & HighlightStyleFlags.Actionable ) != 0 )
                {
                    visibleHighlights |= HighlightStyleFlags.Actionable;
                }

                // Selected stacks on top of the exclusive flag but is hidden whenever Targeted is
                // set, even when Burning is the flag being shown.
                if ( (   ( HighlightStyleFlags & HighlightStyleFlags.Selected ) != 0 )
                  && ( ( HighlightStyleFlags & HighlightStyleFlags.Targeted ) == 0 ) )
                {
                    visibleHighlights |= HighlightStyleFlags.Selected;
                }
            }

            foreach ( var it in highlightFlagsMap )
            {
                UpdateHighlight( it.Key, it.Value, visibleHighlights );
            }
        }

        static void UpdateHighlight(Highlight highlight, HighlightStyleFlags highlightFlags, HighlightStyleFlags visbileFlags )
        {
            if ( null == highlight )
                return;

            // Each highlight gets only the visible bits it was mapped to. An object mapped to
            // Casting therefore gets None when Targetable wins, and it turns off.
            var actualVisbileFlags = highlightFlags & visbileFlags;
            highlight.SetVisibleStyleFlag( actualVisbileFlags );
        }

        readonly Dictionary<Highlight, HighlightStyleFlags> highlightFlagsMap
                = new Dictionary<Highlight, HighlightStyleFlags>();

        bool _enableHighlights = true;
    }
}
