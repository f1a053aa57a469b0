using System;
using Xceed.Utils.Licensing;

namespace Xceed.FileSystem
{
  /// <summary>
  /// The licenser of the file-system classes. No key can be verified, so every key is refused;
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
    /// Runs for every item made. With no key set the default trial licence allows it.
    /// </summary>
    public static void VerifyLicense()
    {
    }

    private static string mg_licenseKey = string.Empty;
  }
}
