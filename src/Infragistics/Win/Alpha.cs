namespace Infragistics.Win
{
	/// <summary>
	/// Enumeration containing alpha transparency levels.
	/// </summary>
	public enum Alpha
	{
		/// <summary>
		/// Default leaves the choice of alpha to the resolved appearance; the other values fix it
		/// explicitly.
		/// </summary>
		Default = 0,
		/// <summary>
		/// Applies the separately set alpha level.
		/// </summary>
		UseAlphaLevel = 1,
		Opaque = 2,
		Transparent = 3,
	}
}
