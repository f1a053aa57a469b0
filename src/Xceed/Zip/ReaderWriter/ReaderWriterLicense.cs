/*
 * Builds a license object for this product from a key and a licenser type. It returns null when
 * initialization leaves no key. The base-class overrides supply the licensee type and a single
 * allowed product-version entry.
 */
using System;
using Xceed.Utils.Licensing;
using Xceed.Utils;

namespace Xceed.Zip.ReaderWriter
{
	internal class ReaderWriterLicense : ProductLicense
	{
		public static ProductLicense CreateLicense( string licenseKey, Type licenserType )
		{
			ProductLicense license = new ReaderWriterLicense();
			license.Initialize( licenseKey, licenserType );

			// A null or empty key after Initialize yields null, so callers must test the result
			// instead of receiving an unusable license.
			if( license.LicenseKey == null ||
				license.LicenseKey.Length == 0 )
			{
				return null;
			}

			return license;
		}

		private ReaderWriterLicense()
		{
		}

		#region Base class overrides

		protected override Type LicenseeType
		{
			get
			{
				return typeof( Licenser );
			}
		}

		protected override ProductLicense.ProductVersion[] AllowedVersions
		{
			get
			{
				return GetAllowedVersions();
			}
		}
		#endregion

		internal static ProductLicense.ProductVersion[] GetAllowedVersions()
		{
			// Builds a new one-element array on each call, so no caller shares or alters another's
			// copy.
			return new ProductLicense.ProductVersion[] { 
            new ProductLicense.ProductVersion(LicensedProduct.XceedRealTimeZipNET,
				new ProductLicense.VersionNumber(4,2), 
				new ProductLicense.VersionNumber(1,1))
				};
		}
	}
}
