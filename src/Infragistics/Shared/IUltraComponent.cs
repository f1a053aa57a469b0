namespace Infragistics.Shared
{
	/// <summary>
	/// This interface is applicable to ultra components that support DesignerChangeNotifications
	/// </summary>
	public interface IUltraComponent
	{
		/// <summary>
		/// Lets a component switch its designer change notifications on and off.
		/// </summary>
		bool DesignerChangeNotificationsEnabled { get; set; }

	} // end IUltraComponent interface
}
