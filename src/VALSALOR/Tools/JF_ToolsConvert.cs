using System;
using Microsoft.VisualBasic.CompilerServices;

namespace VALSALOR.Tools
{
public class JF_Tools
{
	/// <summary>
	/// Converts the value to t the way Visual Basic's CType does; a value that cannot be converted
	/// gives the default value.
	/// </summary>
	public static t CTypeTryDefault<t>(object Value_p, ref t Default_p)
	{
		try {
			return Conversions.ToGenericParameter<t>(Value_p);
		} catch (Exception) {
			return Default_p;
		}
	}
}
}
