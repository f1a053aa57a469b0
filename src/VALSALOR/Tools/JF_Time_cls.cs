using System;

namespace VALSALOR.Tools
{
public class JF_Time_cls
{
	/// <summary>
	/// The duration in seconds, formatted and right-aligned to the width, then the unit between
	/// prefix and suffix: (1.234 s, 3, "0.00", "(", ")") gives "1.23(sec)".
	/// </summary>
	public static string DurationOfTimeSpann_toStr(TimeSpan Duration_p, int Width_p, string NumberFormat_p, string UnitPrefix_p, string UnitSuffix_p)
	{
		return Duration_p.TotalSeconds.ToString(NumberFormat_p).PadLeft(Width_p) + UnitPrefix_p + "sec" + UnitSuffix_p;
	}
}
}
