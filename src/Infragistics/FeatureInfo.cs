/*
 * Maps feature identifiers to fixed strings in one class of internal const fields with no methods,
 * grouped under Version_ strings from 9.2 to 12.1. A feature belongs to a version only by its
 * place in the list and the comment above it; no field or type ties the two together. Because the
 * fields are const, each value is compiled into the code that reads it, so changing a value needs
 * that code to be rebuilt before it sees the new text.
 */
using System;
using System.Resources;

#region Infragistics Source Cleaner Generated - do not modify

namespace Infragistics
{
	/// <summary>
	/// Version specific feature constants.
	/// </summary>
    internal static class FeatureInfo
    {
		// V9.2
		internal const string Version_9_2 = "9.2";
		/// <summary>
		/// In most entries the value is the field name without the FeatureName_ prefix. Code that
		/// uses the field gets the value text, not the name.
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
		/// This text is the same as the name of the AutoSuggestFilterMode enum in Infragistics.Win,
		/// but the compiler does not link the two.
		/// </summary>
		internal const string FeatureName_AutoSuggestFilterMode = "AutoSuggestFilterMode";
		internal const string FeatureName_UltraGanttView = "UltraGanttView";
		internal const string FeatureName_UltraSplitter = "UltraSplitter";
		internal const string FeatureName_ActivityIndicator = "ActivityIndicator";
		internal const string FeatureName_UltraMessageBox = "UltraMessageBox";
		/// <summary>
		/// This sub-feature value is just TaskSettings and does not include its parent's name. The
		/// 11.2 sub-feature value, by contrast, starts with its parent's text.
		/// </summary>
		internal const string SubFeatureName_UltraGanttView_TaskSettings = "TaskSettings";

		
		// V10.2
		internal const string Version_10_2 = "10.2";
		/// <summary>
		/// The value keeps the underscore and the UltraGanttView prefix, so it is a separate string
		/// from FeatureName_UltraGanttView.
		/// </summary>
		internal const string FeatureName_UltraGanttView_TaskWorkingHourMode = "UltraGanttView_TaskWorkingHourMode";
		internal const string FeatureName_UltraFormManager = "UltraGridWordWriter";
		internal const string FeatureName_RuntimeDialogRestyling = "RuntimeDialogRestyling";
		internal const string FeatureName_TimeSpanEditor = "TimeSpanEditor";

	    
		// V10.3
		internal const string Version_10_3 = "10.3";
		/// <summary>
		/// The backstage and ribbon entries for Office2010 are two separate strings; no single
		/// value covers both.
		/// </summary>
		internal const string FeatureName_Office2010BackStage = "Office2010BackStage";
		internal const string FeatureName_Editors_WindowsMessages = "Editors_WindowsMessages";
		internal const string FeatureName_Office2010Ribbon = "Office2010Ribbon";

	    
		// V11.1
		internal const string Version_11_1 = "11.1";
		/// <summary>
		/// IGWordDOM begins with the IGWord text, so a prefix test for IGWord would also match
		/// IGWordDOM.
		/// </summary>
		internal const string FeatureName_IGWord = "IGWord";
		internal const string FeatureName_WinGridWordWriter = "WinGridWordWriter";
		internal const string FeatureName_RibbonCustomizaton = "RibbonCustomization";
		internal const string FeatureName_FormattedTextWordWriter = "FormattedTextWordWriter";
		internal const string FeatureName_IGWordDOM = "IGWordDOM";
		
		// V11.2
		internal const string Version_11_2 = "11.2";
		/// <summary>
		/// From this group on, several values contain spaces between words. The spaces are part of
		/// the string.
		/// </summary>
		internal const string FeatureName_WinGridAsynchronousExporting = "WinGrid Asynchronous Exporting";
		internal const string FeatureName_ExcelAdditions = "ExcelAdditions";
		internal const string FeatureName_GanttViewCustomColumns = "GanttView Custom Columns";
		/// <summary>
		/// This value is the parent value GanttView Custom Columns followed by one more word.
		/// </summary>
		internal const string SubFeatureName_GanttViewCustomColumns_Sorting = "GanttView Custom Columns Sorting";
		internal const string FeatureName_ExcelShapesSupport = "ExcelShapesSupport";
		internal const string FeatureName_IGGrammar = "IGGrammar";

		// V12.1
		internal const string Version_12_1 = "12.1";
		/// <summary>
		/// The value is the UltraGanttView text plus a space and a word, so it never equals
		/// FeatureName_UltraGanttView.
		/// </summary>
		internal const string FeatureName_GanttViewPrinting = "UltraGanttView Printing";
		internal const string FeatureName_WinGridExternalSummaryCalculations = "WinGrid External Summary Calculations";
		internal const string FeatureName_ExcelTables = "ExcelTables";
		internal const string FeatureName_ExcelCellFormats = "ExcelCellFormats";		
		internal const string FeatureName_ExcelGetCellByName = "ExcelGetCellByName";
		/// <summary>
		/// The value has spaces, like the other WinGrid entries in this group and in 11.2.
		/// </summary>
		internal const string FeatureName_WinGridEmptyMessage = "WinGrid Empty Message";
		internal const string FeatureName_WinGridExternalFiltering = "WinGrid External Filtering";
    }
}

#endregion // Infragistics Source Cleaner Generated
