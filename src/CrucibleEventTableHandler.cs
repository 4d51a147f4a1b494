using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg
{
	public enum CrucibleEventHint : short
	{
		None = 0,
		Loot,
		Mob,
		Gold,
		Chest,
		Heal
	}



		//   _____         _    _                                  
		//  |_   _|_ _ ___| | _| |__   __ _ _ __   ___ _   _ _ __  
		//    | |/ _` / __| |/ / '_ \ / _` | '_ \ / __| | | | '_ \ 
		//    | | (_| \__ \   <| | | | (_| | | | | (__| |_| | |_) |
		//    |_|\__,_|___/_|\_\_| |_|\__,_|_| |_|\___|\__,_| .__/ 
		//                                                  |_|    
		///////////////////////////
		//Handler data used in databases
		///////////////////////////



	public abstract class CrucibleEventTableHandler
	{
		public BrisaTec.GUID Guid;
		public string Name;

		/// <summary>
		/// Evaluate this specific kind of data.
		/// </summary>
		/// <param name="context">Context.</param>
		public abstract void Evaluate( SCrucibleEventContext context );

		/// <summary>
		/// A null argument leaves Guid and Name at defaults; the private parameterless constructors
		/// pass null so deserialization fills the fields instead.
		/// </summary>
		protected CrucibleEventTableHandler( CrucibleEventTableHandlerBaseArguments baseArguments )
		{
			if( baseArguments != null )
			{
				Guid = baseArguments.Guid;
				Name = baseArguments.Name;
			}
		}

		public bool IsPostProcessed
		{
			get
			{ return isPostProcessed; }
		}

		/// <summary>
		/// Lets a handler stamp per-node data such as the hint before the event is evaluated; the
		/// default does nothing.
		/// </summary>
		public virtual void InitializeNodeState( CrucibleNodeState nodeState )
		{ }

		/// <summary>
		/// Called after deserialization.
		/// </summary>
		public void PostProcess( )
		{
			// Post-processing is one-shot per handler; a second call fails the verify and does
			// nothing.
			if( XDebug.Verify( isPostProcessed == false ) )
			{
				InternalPostProcess( );
				isPostProcessed = true;
			}
		}

		protected virtual void InternalPostProcess( )
		{ }

		public virtual bool Validate( )
		{
			// Every handler needs a valid GUID and a non-empty name; subclasses call this first
			// and stop if it fails.
			return XDebug.Verify( Guid.IsValid ) && XDebug.Verify( !String.IsNullOrEmpty( Name ) );
		}

		#region Internal Data

		/// <summary>
		/// Runtime-only flag, not persisted, so a freshly loaded handler always starts unprocessed.
		/// </summary>
		[NonSerialized] private bool isPostProcessed = false;

		#endregion

		//Don't have a default, so we can never have it without the constructor.
	}

	/// <summary>
	/// Holder of parameters needed to construct all CrucibleEventTableHandlers.
	/// </summary>
	public class CrucibleEventTableHandlerBaseArguments
	{
		// Public Fields

		public readonly BrisaTec.GUID Guid;
		public readonly string Name;

		// Constructors

		public CrucibleEventTableHandlerBaseArguments( BrisaTec.GUID guid, string name )
		{
			Guid = guid;
			Name = name;
		}
	}
}
