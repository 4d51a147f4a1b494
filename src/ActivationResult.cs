/*
 * Carries the outcome of a card effect activation as a set of ActivationResultType bits plus an
 * optional error message. Each bool property reads or writes one bit through HasFlag and SetFlag
 * and leaves the other bits untouched. SetError adds the error bit and stores the text. Because
 * this is a struct, a helper can only change a caller's result when the result is passed by ref.
 */
using BrisaTec.Util;
using System;

namespace BrisaTec.Ccg
{
	public struct ActivationResult
    {
        /// <summary>
        /// Several bits can be set at once, for example NoTargets together with HasStealth, so test
        /// single bits through the properties rather than comparing Type for equality.
        /// </summary>
        public ActivationResultType Type;
        public string Error;

        /// <summary>
        /// The effects' CanTarget methods treat a null Error as the absence of failure.
        /// </summary>
        public ActivationResult(ActivationResultType type, string error = null )
        {
            Type = type;
            Error = error;
        }

        /// <summary>
        /// Returns true when any bit of flag is set in Type, so a flag made of several bits also
        /// matches when they only partly overlap.
        /// </summary>
        bool HasFlag( ActivationResultType flag ) { return (Type & flag) != 0; }

        void SetFlag( ActivationResultType flag, bool value )
        {
            if( value )
                Type |= flag;
            else
                Type &= ~flag;
        }

        public bool HadStealth
        {
            get { return HasFlag( ActivationResultType.HasStealth ); }
            set { SetFlag( ActivationResultType.HasStealth, value ); }
        }

        public bool NoTargets
        {
            get { return HasFlag( ActivationResultType.NoTargets ); }
            set { SetFlag( ActivationResultType.NoTargets, value ); }
        }

        public bool CantTarget
        {
            get { return HasFlag( ActivationResultType.CantTarget ); }
            set { SetFlag( ActivationResultType.CantTarget, value ); }
        }

        public bool Invulnerable
        {
            get { return HasFlag( ActivationResultType.Invulnerable ); }
            set { SetFlag( ActivationResultType.Invulnerable, value ); }
        }

        public bool Zero
        {
            get { return HasFlag( ActivationResultType.Zero ); }
            set { SetFlag( ActivationResultType.Zero, value ); }
        }

        public bool Warded
        {
            get { return HasFlag( ActivationResultType.Warded ); }
            set { SetFlag( ActivationResultType.Warded, value ); }
        }

        public bool Fizzled
        {
            get { return HasFlag( ActivationResultType.Fizzled ); }
            set { SetFlag( ActivationResultType.Fizzled, value ); }
        }

        public bool IsAbilityRevealedToLocalPlayer
        {
            get { return HasFlag( ActivationResultType.IsAbilityRevealedToLocalPlayer ); }
            set { SetFlag( ActivationResultType.IsAbilityRevealedToLocalPlayer, value ); }
        }

        public bool Success
        {
            get { return HasFlag( ActivationResultType.Success ); }
            set { SetFlag( ActivationResultType.Success, value ); }
        }

        public bool Destroyed
        {
            get { return HasFlag( ActivationResultType.Destroyed ); }
            set { SetFlag( ActivationResultType.Destroyed, value ); }
        }

        /// <summary>
        /// Other flags are kept, so a result can carry Error together with Success or NoTargets. A
        /// second call replaces the earlier message.
        /// </summary>
        public void SetError( string error )
        {
            Type &= ~ActivationResultType.Error;
            Type |= ActivationResultType.Error;
            Error = error;
        }
    }
}
