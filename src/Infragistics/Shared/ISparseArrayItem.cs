namespace Infragistics.Shared
{
    /// <summary>
    /// Generic interface pair for sparse array items.
    /// </summary>
    public interface ISparseArrayItem
    {
        #region GetOwnerData

        /// <summary>
        /// Gets the owner data from an item that is stored in the array passed in.
        /// </summary>
        /// <param name="context">The array that the item is stored in.</param>
        object GetOwnerData(SparseArray context);

        #endregion // GetOwnerData

        #region SetOwnerData

        /// <summary>
        /// Sets the owner object with the specified value.
        /// </summary>
        /// <param name="ownerData">The owner data that is to be stored.</param>
        /// <param name="context">The sparse array that will be storing the item.</param>
        void SetOwnerData( object ownerData, SparseArray context );

        #endregion // SetOwnerData
    }

    /// <summary>
    /// Interface designed to be implemented by classes that allow multiple items to occupy the same array position.
    /// </summary>
    public interface ISparseArrayMultiItem : ISparseArrayItem
    {
        /// <summary>
        /// The number of items stored at this array position.
        /// </summary>
        int ScrollCount { get; }

        /// <summary>
        /// Returns an item at the specified scroll position.
        /// </summary>
        /// <param name="scrollIndex">The scroll position.</param>
        /// <returns>The item at the specified scroll position.</returns>
        object GetItemAtScrollIndex( int scrollIndex );
    }
}
