namespace Infragistics.Shared
{
    /// <summary>
    /// Callback used to create sparse array items.
    /// </summary>
    public interface ICreateItemCallback
    {
        /// <summary>
        /// Callback method.
        /// </summary>
        /// <param name="array">The sparse array.</param>
        /// <param name="relativeIndex">The relative index of the item.</param>
        /// <returns>The new item.</returns>
        object CreateItem( SparseArray array, int relativeIndex );
    }
}
