using System.Collections.Generic;

namespace BrisaTec.Ccg
{
	public static class TagCollection
	{
		/// <summary>
		/// True when every tag in tagsToHave is in collection; a null tagsToHave counts as no
		/// requirement.
		/// </summary>
		public static bool HasTags( this HashSet< string > collection, IEnumerable<string> tagsToHave )
		{
			if( ReferenceEquals( collection, null ) && ReferenceEquals( tagsToHave, null ) )
			{
				return true; // no tags equal no tags!
			}

			if( ReferenceEquals( collection, null ) )
			{
				return false; // has tags expected empty collection 
			}

			if( ReferenceEquals( tagsToHave, null ) )
			{
				return true; // that means we have everything
			}

			// An empty tagsToHave returns true even for an empty collection.
			foreach( string tag in tagsToHave )
			{
				if( !collection.Contains( tag ) )
				{
					return false;
				}
			}

			// we have everything from tages collection
			return true;
		}
	}
}
