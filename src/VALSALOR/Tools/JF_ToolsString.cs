namespace VALSALOR.Tools
{
public class JF_ToolsString
{
	/// <summary>
	/// Fills the text on the right with the fill string up to the length, then appends the
	/// suffix: ("Start", 11, ".", ": ") gives "Start......: ". A longer text is kept whole.
	/// </summary>
	public static string StringFillToLengthR(string Text_p, int Length_p, string Fill_p, string Suffix_p)
	{
		string result = Text_p ?? "";
		if (result.Length < Length_p && Fill_p.Length > 0) {
			while (result.Length < Length_p) {
				result = result + Fill_p;
			}
			result = result.Substring(0, Length_p);
		}
		return result + Suffix_p;
	}

	/// <summary>
	/// Pads the text on the right with the fill character to the width, then appends the suffix.
	/// A text longer than the width is cut, and its last kept character becomes the overflow mark.
	/// </summary>
	public static string StringPadRight(string Text_p, int Width_p, char Fill_p, string Suffix_p, char Overflow_p)
	{
		string result = Text_p ?? "";
		if (result.Length > Width_p) {
			result = result.Substring(0, Width_p - 1) + Overflow_p;
		}
		return result.PadRight(Width_p, Fill_p) + Suffix_p;
	}
}
}
