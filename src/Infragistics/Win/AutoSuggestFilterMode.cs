namespace Infragistics.Win
{
	/// <summary>
	/// Used to specify which rows are displayed in the DropDownList in Excel-style-filtering.
	/// </summary>
	public enum AutoSuggestFilterMode
	{


		/// <summary>
		/// Default.
		/// </summary>
		Default = 0,

		/// <summary>
		/// When StartWith is used, only items that start with AutoSuggestEdit.TypedString will be shown in the drop-down for auto-completion and filtering.
		/// </summary>
		StartsWith = 1,

		/// <summary>
		/// When Contains is used, only items that contain AutoSuggestEdit.TypedString will be shown in the drop-down for auto-completion and filtering.
		/// </summary>
		Contains = 2

	}
}
