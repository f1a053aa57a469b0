namespace Infragistics.Shared
{
	/// <summary>
	/// Named only in the signatures of the fragments here; none of its members is used.
	/// </summary>
	public class KeyedSubObjectsCollectionBase
	{
	}
}
