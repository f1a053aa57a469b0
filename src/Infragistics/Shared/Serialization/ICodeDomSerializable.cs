namespace Infragistics.Shared.Serialization
{
	using System.ComponentModel.Design.Serialization;


	/// <summary>
	/// Interface implemented by objects that are serializable to a InitializeComponent method
	/// </summary>
	public interface ICodeDomSerializable
	{
		/// <summary>
		/// Called on the object once designer deserialization has read it back.
		/// </summary>
		void	AfterDeserialize(IDesignerSerializationManager manager);
		/// <summary>
		/// Called before the object is written to InitializeComponent, then AfterSerialize
		/// afterward with the same serialization info.
		/// </summary>
		void	BeforeSerialize(CodeDomSerializationInfo serializationInfo);
		void	AfterSerialize(CodeDomSerializationInfo serializationInfo);
	}

	/// <summary>
	/// Interface implemented by objects that are serializable to a InitializeComponent method
	/// </summary>
	public interface ICodeDomSerializableEX : ICodeDomSerializable
	{
		/// <summary>
		/// Called after the whole deserialization pass, later than AfterDeserialize on the base
		/// interface.
		/// </summary>
		void	AfterDeserializationCompleted(IDesignerSerializationManager manager);
		void	AfterSerializationCompleted(IDesignerSerializationManager manager);		
	}		
}
