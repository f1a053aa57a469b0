namespace Infragistics.Shared
{
	/// <summary>
	/// Interface used to handle various kinds of selectable behaviors.
	/// </summary>
	public interface ISelectableItem
	{
		/// <summary>
		/// Gets whether the item is selected.
		/// </summary>
		bool IsSelected { get; }

		/// <summary>
		/// Gets whether an item can be selected.
		/// </summary>
		bool IsSelectable { get; }

		/// <summary>
		/// Gets whether an item can be dragged.
		/// </summary>
		bool IsDraggable { get; }

		/// <summary>
		/// Gets whether an item is focusable or not.
		/// </summary>
		bool IsTabStop { get; }
	}
}
