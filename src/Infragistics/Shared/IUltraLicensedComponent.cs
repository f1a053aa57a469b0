namespace Infragistics.Shared
{
	using System;
	using System.Runtime.InteropServices;
	using System.ComponentModel;


    /// <summary>
	/// Enum describing the different product types for which a license assembly
	/// can be generated.
	/// </summary>
	[ComVisible( false )]
	[EditorBrowsable( EditorBrowsableState.Never )]
	public enum ProductType
	{
		/// <summary>
		/// Enum indicating the license is for a WinForms component product.
		/// </summary>
		WinFormsComponent,

		/// <summary>
		/// Enum indicating the license is for a WebForms component product.
		/// </summary>
		WebFormsComponent,

		/// <summary>
		/// Enum indicating the license is for a WPF component product.
		/// </summary>
		WpfComponent,
	}

	/// <summary>
	/// Interface for controls that are protected with our ultra license.
	/// </summary>
	[ComVisible( false )]
	[EditorBrowsable( EditorBrowsableState.Never )]
	public interface IUltraLicensedComponent
	{
		#region License (read-only property)

		/// <summary>
		/// Returns the license instance associated with a particular control.
		/// </summary>
		UltraLicense License { get; }

		#endregion // License (read-only property)
	}

	#region LicenseStatus enum

	/// <summary>
	/// This enum enumerates the possible states of a license.
	/// </summary>
	[ComVisible( false )]
	[EditorBrowsable( EditorBrowsableState.Never )]
	public enum LicenseStatus
	{
		/// <summary>
		/// The license status has not been checked yet.
		/// </summary>
		Unchecked						= 0,

		/// <summary>
		/// Could not find a license assembly for the assembly containing the component.
		/// </summary>
		UnableToLocateLicenseAssembly	= 1,

		/// <summary>
		/// The component had insufficient security privileges to open a registry key.
		/// </summary>
		InsufficientSecurityPermissions	= 2,

		/// <summary>
		/// Could not find the specified registry key.
		/// </summary>
		RegKeyNotFound					= 3,

		/// <summary>
		/// Cd key isn't valid.
		/// </summary>
		CDKeyInvalid					= 4,

		/// <summary>
		/// Beta license has expired.
		/// </summary>
		BetaExpired						= 5,

		/// <summary>
		/// Beta license hasn't expired.
		/// </summary>
		BetaValid						= 6,

		/// <summary>
		/// Trial license has expired.
		/// </summary>
		TrialExpired					= 7,

		/// <summary>
		/// Activation grace period has expired.
		/// </summary>
		ActivationGracePeriodExpired	= 8,

		/// <summary>
		/// CD key is valid.
		/// </summary>
		CDKeyValid						= 9,

		/// <summary>
		/// Trial license is valid.
		/// </summary>
		TrialValid						= 10,

		/// <summary>
		/// Within the activation grace period.
		/// </summary>
		ActivationGracePeriodValid		= 11,

		/// <summary>
		/// Licensed.
		/// </summary>
		Licensed						= 12,
	}

	#endregion // LicenseStatus enum

	#region LicenseOptions enum

	/// <summary>
	/// This enum defines the various flags to validate against the product license.
	/// </summary>
	[Flags]
	public enum LicenseOptions
	{
		/// <summary>
		/// Do not perform any extra validation beyond the license key.
		/// </summary>
		None = 0,

		/// <summary>
		/// Office 2007 UI validation.
		/// </summary>
		Office2007UI = 1,

		/// <summary>
		/// Perform all validations available.
		/// </summary>
		All = int.MaxValue
	};

	#endregion // LicenseOptions enum
}
