/*
 * Builds a license object for the zip library from a key. CreateLicense initializes it and returns
 * null when no usable key results, while the overrides give the base class the accepted product
 * and version entries and the licensee type.
 */
using System;
using Xceed.Utils.Licensing;

namespace Xceed.Zip
{
	internal class ZipLicense : ProductLicense
	{
		public static ProductLicense CreateLicense( string licenseKey, Type licenserType )
		{
			ProductLicense license = new ZipLicense();

			license.Initialize( licenseKey, licenserType );

			// An initialized license whose key ends up null or empty is dropped, so callers get
			// null instead of a keyless license.
			if( ( license.LicenseKey == null ) || ( license.LicenseKey.Length == 0 ) )
				return null;

			return license;
		}



		/// <summary>
		/// Private, so instances come only from CreateLicense, which always initializes them.
		/// </summary>
		private ZipLicense()
		{
		}


		protected override ProductVersion[] AllowedVersions
		{
			get
			{
				// A new array is built on each get, and each of its four entries pairs a licensed
				// product with two version numbers.
				ProductVersion[] allowedVersions = new ProductVersion[4];
				allowedVersions[ 0 ] = new ProductVersion(
					LicensedProduct.XceedZipNET,
					new VersionNumber( 4, 2 ),
					new VersionNumber( 4, 2 )
					);

				allowedVersions[ 1 ] = new ProductVersion(
					LicensedProduct.XceedFtpNET,
					new VersionNumber( 4, 2 ),
					new VersionNumber( 4, 2 )
					);

				allowedVersions[ 2 ] = new ProductVersion(
					LicensedProduct.XceedWorkflowActivitiesNET,
					new VersionNumber( 1, 4 ),
					new VersionNumber( 1, 3 )
					);

				allowedVersions[ 3 ] = new ProductVersion(
					LicensedProduct.XceedZipNETSfx,
					new VersionNumber( 4, 2 ),
					new VersionNumber( 4, 2 )
					);

				return allowedVersions;
			}
		}



		protected override Type LicenseeType
		{
			get
			{
				return typeof( Licenser );
			}
		}
	}
}
