namespace Infragistics.Shared
{
	/// <summary>
	/// Handler for a sub-object's disposed notification.
	/// </summary>
	public delegate void SubObjectDisposedEventHandler( SubObjectBase notifier );

	/// <summary>
	/// Handler for a sub-object's property change notification.
	/// </summary>
	public delegate void SubObjectPropChangeEventHandler( PropChangeInfo propChange );
}
