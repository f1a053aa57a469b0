/*
 * Three internal static classes, FeatureNamesLegacy, FeatureNamesCompat and FeatureNamesShared,
 * repeat the same Version_, FeatureName_ and SubFeatureName_ constants with the same values and in
 * the same field order. Compared with FeatureInfo and FeatureNames, the only difference is that
 * the 11.2 sub-feature comes last in its group. Nothing ties the copies together: a value edited
 * in one class stays unchanged in the other two and in FeatureNames and FeatureInfo. Since the
 * fields are const, code already compiled against the old text keeps that text until it is
 * rebuilt.
 */
namespace Infragistics
{
	/// <summary>
	/// Version specific feature constants.
	/// </summary>
	internal static class FeatureNamesLegacy
	{
		// V9.2
		internal const string Version_9_2 = "9.2";
		/// <summary>
		/// Each field here has the same value as the field of the same name in FeatureNames, so the
		/// two compare equal as strings.
		/// </summary>
		internal const string FeatureName_ColumnMovingIndicators = "ColumnMovingIndicators";
		internal const string FeatureName_ControlContainerEditor = "ControlContainerEditor";
		internal const string FeatureName_RowSelectorStateSpecificImages = "RowSelectorStateSpecificImages";
		internal const string FeatureName_UltraTilePanel = "UltraTilePanel";
		internal const string FeatureName_UltraTimeLineView = "UltraTimeLineView";
		internal const string FeatureName_CellActiveAppearance = "CellActiveAppearance";

		// V10.1
		internal const string Version_10_1 = "10.1";
		internal const string FeatureName_AutoSuggestFilterMode = "AutoSuggestFilterMode";
		/// <summary>
		/// UltraGanttView is the parent of the other Gantt entries only by naming. The sub-feature
		/// and working-hour entries carry their own full strings.
		/// </summary>
		internal const string FeatureName_UltraGanttView = "UltraGanttView";
		internal const string FeatureName_UltraSplitter = "UltraSplitter";
		internal const string FeatureName_ActivityIndicator = "ActivityIndicator";
		internal const string FeatureName_UltraMessageBox = "UltraMessageBox";
		/// <summary>
		/// The value has no parent prefix, so TaskSettings alone is what separates it from every
		/// other entry.
		/// </summary>
		internal const string SubFeatureName_UltraGanttView_TaskSettings = "TaskSettings";

		// V10.2
		internal const string Version_10_2 = "10.2";
		/// <summary>
		/// This is the only 10.2 value that contains an underscore.
		/// </summary>
		internal const string FeatureName_UltraGanttView_TaskWorkingHourMode = "UltraGanttView_TaskWorkingHourMode";
		internal const string FeatureName_UltraFormManager = "UltraGridWordWriter";
		internal const string FeatureName_RuntimeDialogRestyling = "RuntimeDialogRestyling";
		internal const string FeatureName_TimeSpanEditor = "TimeSpanEditor";

		// V10.3
		internal const string Version_10_3 = "10.3";
		/// <summary>
		/// Like the other values in 9.2 through 11.1, these have no spaces.
		/// </summary>
		internal const string FeatureName_Office2010BackStage = "Office2010BackStage";
		internal const string FeatureName_Editors_WindowsMessages = "Editors_WindowsMessages";
		internal const string FeatureName_Office2010Ribbon = "Office2010Ribbon";

		// V11.1
		internal const string Version_11_1 = "11.1";
		/// <summary>
		/// IGWord is a prefix of the IGWordDOM value below, so the two differ only by that suffix.
		/// </summary>
		internal const string FeatureName_IGWord = "IGWord";
		internal const string FeatureName_WinGridWordWriter = "WinGridWordWriter";
		internal const string FeatureName_RibbonCustomizaton = "RibbonCustomization";
		internal const string FeatureName_FormattedTextWordWriter = "FormattedTextWordWriter";
		internal const string FeatureName_IGWordDOM = "IGWordDOM";

		// V11.2
		internal const string Version_11_2 = "11.2";
		/// <summary>
		/// This is the first value in the class with spaces between words, and the spaces are part
		/// of the text.
		/// </summary>
		internal const string FeatureName_WinGridAsynchronousExporting = "WinGrid Asynchronous Exporting";
		internal const string FeatureName_ExcelAdditions = "ExcelAdditions";
		internal const string FeatureName_GanttViewCustomColumns = "GanttView Custom Columns";
		internal const string FeatureName_ExcelShapesSupport = "ExcelShapesSupport";
		internal const string FeatureName_IGGrammar = "IGGrammar";
		/// <summary>
		/// This sits after IGGrammar here, while FeatureNames and FeatureInfo list it right after
		/// its parent. The order of const fields does not change any value.
		/// </summary>
		internal const string SubFeatureName_GanttViewCustomColumns_Sorting = "GanttView Custom Columns Sorting";

		// V12.1
		internal const string Version_12_1 = "12.1";
		/// <summary>
		/// This value starts with the FeatureName_UltraGanttView text plus a space, so a StartsWith
		/// check on the parent value would also match it.
		/// </summary>
		internal const string FeatureName_GanttViewPrinting = "UltraGanttView Printing";
		internal const string FeatureName_WinGridExternalSummaryCalculations = "WinGrid External Summary Calculations";
		internal const string FeatureName_ExcelTables = "ExcelTables";
		internal const string FeatureName_ExcelCellFormats = "ExcelCellFormats";
		internal const string FeatureName_ExcelGetCellByName = "ExcelGetCellByName";
		internal const string FeatureName_WinGridEmptyMessage = "WinGrid Empty Message";
		/// <summary>
		/// This is the last entry in FeatureNamesLegacy; FeatureNamesCompat below repeats the whole
		/// list from the start.
		/// </summary>
		internal const string FeatureName_WinGridExternalFiltering = "WinGrid External Filtering";
	}

	/// <summary>
	/// Version specific feature constants.
	/// </summary>
	internal static class FeatureNamesCompat
	{
		// V9.2
		internal const string Version_9_2 = "9.2";
		/// <summary>
		/// FeatureNamesCompat matches FeatureNamesLegacy line for line, so the two classes return
		/// the same text for any field name.
		/// </summary>
		internal const string FeatureName_ColumnMovingIndicators = "ColumnMovingIndicators";
		internal const string FeatureName_ControlContainerEditor = "ControlContainerEditor";
		internal const string FeatureName_RowSelectorStateSpecificImages = "RowSelectorStateSpecificImages";
		internal const string FeatureName_UltraTilePanel = "UltraTilePanel";
		internal const string FeatureName_UltraTimeLineView = "UltraTimeLineView";
		internal const string FeatureName_CellActiveAppearance = "CellActiveAppearance";

		// V10.1
		internal const string Version_10_1 = "10.1";
		/// <summary>
		/// The same text also names the AutoSuggestFilterMode enum in Infragistics.Win, but only by
		/// coincidence of spelling.
		/// </summary>
		internal const string FeatureName_AutoSuggestFilterMode = "AutoSuggestFilterMode";
		internal const string FeatureName_UltraGanttView = "UltraGanttView";
		internal const string FeatureName_UltraSplitter = "UltraSplitter";
		internal const string FeatureName_ActivityIndicator = "ActivityIndicator";
		internal const string FeatureName_UltraMessageBox = "UltraMessageBox";
		/// <summary>
		/// This is a sub-feature value with no parent text, the same in every copy of the class.
		/// </summary>
		internal const string SubFeatureName_UltraGanttView_TaskSettings = "TaskSettings";

		// V10.2
		internal const string Version_10_2 = "10.2";
		internal const string FeatureName_UltraGanttView_TaskWorkingHourMode = "UltraGanttView_TaskWorkingHourMode";
		internal const string FeatureName_UltraFormManager = "UltraGridWordWriter";
		internal const string FeatureName_RuntimeDialogRestyling = "RuntimeDialogRestyling";
		internal const string FeatureName_TimeSpanEditor = "TimeSpanEditor";

		// V10.3
		internal const string Version_10_3 = "10.3";
		/// <summary>
		/// These two Office2010 entries share a prefix, so a prefix test on Office2010 alone would
		/// match both.
		/// </summary>
		internal const string FeatureName_Office2010BackStage = "Office2010BackStage";
		internal const string FeatureName_Editors_WindowsMessages = "Editors_WindowsMessages";
		internal const string FeatureName_Office2010Ribbon = "Office2010Ribbon";

		// V11.1
		internal const string Version_11_1 = "11.1";
		internal const string FeatureName_IGWord = "IGWord";
		/// <summary>
		/// WinGridWordWriter and FormattedTextWordWriter are separate strings that share only the
		/// WordWriter ending.
		/// </summary>
		internal const string FeatureName_WinGridWordWriter = "WinGridWordWriter";
		internal const string FeatureName_RibbonCustomizaton = "RibbonCustomization";
		internal const string FeatureName_FormattedTextWordWriter = "FormattedTextWordWriter";
		internal const string FeatureName_IGWordDOM = "IGWordDOM";

		// V11.2
		internal const string Version_11_2 = "11.2";
		/// <summary>
		/// Unlike the earlier groups, 11.2 values may contain spaces, and any match against them
		/// has to include the spaces exactly.
		/// </summary>
		internal const string FeatureName_WinGridAsynchronousExporting = "WinGrid Asynchronous Exporting";
		internal const string FeatureName_ExcelAdditions = "ExcelAdditions";
		internal const string FeatureName_GanttViewCustomColumns = "GanttView Custom Columns";
		internal const string FeatureName_ExcelShapesSupport = "ExcelShapesSupport";
		internal const string FeatureName_IGGrammar = "IGGrammar";
		/// <summary>
		/// The value begins with the GanttView Custom Columns text plus the word Sorting, so it
		/// contains its parent value.
		/// </summary>
		internal const string SubFeatureName_GanttViewCustomColumns_Sorting = "GanttView Custom Columns Sorting";

		// V12.1
		internal const string Version_12_1 = "12.1";
		/// <summary>
		/// This value contains the FeatureName_UltraGanttView text followed by a space.
		/// </summary>
		internal const string FeatureName_GanttViewPrinting = "UltraGanttView Printing";
		internal const string FeatureName_WinGridExternalSummaryCalculations = "WinGrid External Summary Calculations";
		internal const string FeatureName_ExcelTables = "ExcelTables";
		internal const string FeatureName_ExcelCellFormats = "ExcelCellFormats";
		internal const string FeatureName_ExcelGetCellByName = "ExcelGetCellByName";
		internal const string FeatureName_WinGridEmptyMessage = "WinGrid Empty Message";
		/// <summary>
		/// This is the last entry in FeatureNamesCompat.
		/// </summary>
		internal const string FeatureName_WinGridExternalFiltering = "WinGrid External Filtering";
	}

	/// <summary>
	/// Version specific feature constants.
	/// </summary>
	internal static class FeatureNamesShared
	{
		// V9.2
		internal const string Version_9_2 = "9.2";
		/// <summary>
		/// FeatureNamesShared repeats FeatureNamesCompat line for line. Editing one without the
		/// other would let the same field name give two different strings.
		/// </summary>
		internal const string FeatureName_ColumnMovingIndicators = "ColumnMovingIndicators";
		internal const string FeatureName_ControlContainerEditor = "ControlContainerEditor";
		internal const string FeatureName_RowSelectorStateSpecificImages = "RowSelectorStateSpecificImages";
		internal const string FeatureName_UltraTilePanel = "UltraTilePanel";
		internal const string FeatureName_UltraTimeLineView = "UltraTimeLineView";
		internal const string FeatureName_CellActiveAppearance = "CellActiveAppearance";

		// V10.1
		internal const string Version_10_1 = "10.1";
		internal const string FeatureName_AutoSuggestFilterMode = "AutoSuggestFilterMode";
		internal const string FeatureName_UltraGanttView = "UltraGanttView";
		internal const string FeatureName_UltraSplitter = "UltraSplitter";
		internal const string FeatureName_ActivityIndicator = "ActivityIndicator";
		internal const string FeatureName_UltraMessageBox = "UltraMessageBox";
		/// <summary>
		/// This TaskSettings value has the same text in every class in this file.
		/// </summary>
		internal const string SubFeatureName_UltraGanttView_TaskSettings = "TaskSettings";

		// V10.2
		internal const string Version_10_2 = "10.2";
		internal const string FeatureName_UltraGanttView_TaskWorkingHourMode = "UltraGanttView_TaskWorkingHourMode";
		internal const string FeatureName_UltraFormManager = "UltraGridWordWriter";
		internal const string FeatureName_RuntimeDialogRestyling = "RuntimeDialogRestyling";
		internal const string FeatureName_TimeSpanEditor = "TimeSpanEditor";

		// V10.3
		internal const string Version_10_3 = "10.3";
		/// <summary>
		/// Office2010BackStage uses an uppercase S here and in every copy, and the text must match
		/// exactly.
		/// </summary>
		internal const string FeatureName_Office2010BackStage = "Office2010BackStage";
		internal const string FeatureName_Editors_WindowsMessages = "Editors_WindowsMessages";
		internal const string FeatureName_Office2010Ribbon = "Office2010Ribbon";

		// V11.1
		internal const string Version_11_1 = "11.1";
		internal const string FeatureName_IGWord = "IGWord";
		internal const string FeatureName_WinGridWordWriter = "WinGridWordWriter";
		internal const string FeatureName_RibbonCustomizaton = "RibbonCustomization";
		internal const string FeatureName_FormattedTextWordWriter = "FormattedTextWordWriter";
		internal const string FeatureName_IGWordDOM = "IGWordDOM";

		// V11.2
		internal const string Version_11_2 = "11.2";
		/// <summary>
		/// The spaces in this value separate it from field-name style values such as
		/// ExcelAdditions.
		/// </summary>
		internal const string FeatureName_WinGridAsynchronousExporting = "WinGrid Asynchronous Exporting";
		internal const string FeatureName_ExcelAdditions = "ExcelAdditions";
		internal const string FeatureName_GanttViewCustomColumns = "GanttView Custom Columns";
		internal const string FeatureName_ExcelShapesSupport = "ExcelShapesSupport";
		internal const string FeatureName_IGGrammar = "IGGrammar";
		/// <summary>
		/// Placed last in the 11.2 group, as in the other two classes in this file.
		/// </summary>
		internal const string SubFeatureName_GanttViewCustomColumns_Sorting = "GanttView Custom Columns Sorting";

		// V12.1
		internal const string Version_12_1 = "12.1";
		/// <summary>
		/// From here to the end of the class, three of the 12.1 values contain spaces and four do
		/// not.
		/// </summary>
		internal const string FeatureName_GanttViewPrinting = "UltraGanttView Printing";
		internal const string FeatureName_WinGridExternalSummaryCalculations = "WinGrid External Summary Calculations";
		internal const string FeatureName_ExcelTables = "ExcelTables";
		internal const string FeatureName_ExcelCellFormats = "ExcelCellFormats";
		internal const string FeatureName_ExcelGetCellByName = "ExcelGetCellByName";
		internal const string FeatureName_WinGridEmptyMessage = "WinGrid Empty Message";
		/// <summary>
		/// This is the final constant in the file; all three classes end on the same value.
		/// </summary>
		internal const string FeatureName_WinGridExternalFiltering = "WinGrid External Filtering";
	}
}
