namespace Infragistics.Win
{
	/// <summary>
	/// Specifies the AutoComplete behavior of an <see cref="EditorWithText"/>.
	/// </summary>
	/// <remarks>
	/// <p class="body">
	/// The AutoComplete property allows you to specify the AutoCompletion behavior of an editor.
	/// The default value is <b>AutoCompleteMode.Default</b>.
	/// </p>
	/// </remarks>
	public enum AutoCompleteMode
	{
		/// <summary>
		/// Default
		/// </summary>
		Default,

		/// <summary>
		/// Disables AutoCompletion in the editor.
		/// </summary>
		None,

		/// <summary>
		/// This will cause the edit control to attempt to auto complete by appending completion
		/// string. The additional string is shown highlighted and the string outside the string is
		/// shown normally.
		/// </summary>
		Append,

		/// <summary>
		/// This will cause the edit control to show suggestions based on the completion string.
		/// Depending on the style of the control, it will either display this in a drop down or
		/// using pop-up style window.
		/// </summary>
		Suggest,

		/// <summary>
		/// This will combine both Append and Suggest.
		/// </summary>
		SuggestAppend
	}
}
