using System;
using Xceed.Utils.Licensing;

namespace Xceed.Compression
{
  /// <summary>
  /// The licenser of the compression classes. No key can be verified, so every key is refused;
  /// without one the default trial licence applies.
  /// </summary>
  public static class Licenser
  {
    public static string LicenseKey
    {
      get { return mg_licenseKey; }
      set
      {
        if( value == null )
          throw new ArgumentNullException( "LicenseKey" );

        ProductLicense.RefuseKey( value, typeof( Licenser ) );

        mg_licenseKey = value;
      }
    }

    /// <summary>
    /// With no key set the default trial licence allows the use.
    /// </summary>
    public static void VerifyLicense()
    {
    }

    private static string mg_licenseKey = string.Empty;
  }
}
