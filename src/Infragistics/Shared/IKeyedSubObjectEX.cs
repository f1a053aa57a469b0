namespace Infragistics.Shared
{
	/// <summary> 
	///     Represents a sub-object that is found within a keyed sub-object collection. Key is both the
	///     unique identifier and display name.
	/// </summary>
	public interface IKeyedSubObjectEx : IKeyedSubObject
	{
		/// <summary>
		///     Lowercase interned key of the sub-object.
		/// </summary>
		string KeyLowercaseInterned
		{
			// Lowercase form of Key. Being interned, equal keys share one string instance.
			get;
		}
	}
}
