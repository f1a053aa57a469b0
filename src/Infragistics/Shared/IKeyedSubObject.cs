namespace Infragistics.Shared
{
	/// <summary> 
	///     Represents a sub-object that is found within a keyed sub-object collection. Key is both the
	///     unique identifier and display name.
	/// </summary>
	public interface IKeyedSubObject
	{
		/// <summary>
		///     Key of the sub-object in the KeyedSubObjectCollectionBase.
		/// </summary>
		string Key
		{
			// Key is both the unique identifier and the display name, so changing it changes what
			// the collection looks up and what the user sees.
			get; set;
		}

		/// <summary>
		///     Called when the sub-object is removed from its collection.
		/// </summary>
		void OnRemovedFromCollection( KeyedSubObjectsCollectionBase primaryCollection );

		/// <summary>
		///     Called when the sub-object is added to a collection.
		/// </summary>
		void OnAddedToCollection( KeyedSubObjectsCollectionBase primaryCollection );
	}
}
