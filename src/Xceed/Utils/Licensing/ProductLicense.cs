using System;
using System.ComponentModel;
using System.Diagnostics;

namespace Xceed.Utils.Licensing
{
  public enum LicensedProduct
  {
    XceedZipNET,
    XceedZipNETCF,
    XceedZipNETSfx,
    XceedFtpNET,
    XceedWorkflowActivitiesNET,
    XceedRealTimeZipNET
  }

  /// <summary>
  /// The licence of a product, made from a licence key. No key format can be verified, so every
  /// key is refused with a LicenseException. The empty key gives the default licence: a trial of
  /// the first product and version that the licence allows.
  /// </summary>
  internal abstract class ProductLicense
  {
    protected ProductLicense()
    {
    }

    #region Nested types

    internal class VersionNumber
    {
      public VersionNumber( int major, int minor )
      {
        m_major = major;
        m_minor = minor;
      }

      public int Major
      {
        get { return m_major; }
      }

      public int Minor
      {
        get { return m_minor; }
      }

      private int m_major;
      private int m_minor;
    }

    /// <summary>
    /// A product with its current version and the oldest version whose keys it accepts.
    /// </summary>
    internal class ProductVersion
    {
      public ProductVersion( LicensedProduct product, VersionNumber currentVersion, VersionNumber oldestVersion )
      {
        m_product = product;
        m_currentVersion = currentVersion;
      }

      public LicensedProduct Product
      {
        get { return m_product; }
      }

      public VersionNumber CurrentVersion
      {
        get { return m_currentVersion; }
      }

      private LicensedProduct m_product;
      private VersionNumber m_currentVersion;
    }

    #endregion

    protected abstract ProductVersion[] AllowedVersions { get; }

    protected abstract Type LicenseeType { get; }

    #region Public properties

    public string LicenseKey
    {
      get { return m_licenseKey; }
    }

    public bool IsTrial
    {
      get { return m_isTrial; }
    }

    public LicensedProduct Product
    {
      get { return m_product; }
    }

    public int VersionMajor
    {
      get { return m_versionMajor; }
    }

    public int VersionMinor
    {
      get { return m_versionMinor; }
    }

    #endregion

    public void Initialize( string licenseKey, Type licenserType )
    {
      if( licenseKey == null )
        throw new ArgumentNullException( "licenseKey" );

      ProductLicense.RefuseKey( licenseKey, licenserType );

      ProductVersion version = this.AllowedVersions[ 0 ];

      m_product = version.Product;
      m_versionMajor = version.CurrentVersion.Major;
      m_versionMinor = version.CurrentVersion.Minor;
      m_isTrial = true;
      m_licenseKey = "Trial " + m_product + " " + m_versionMajor + "." + m_versionMinor;
    }

    /// <summary>
    /// No key format can be verified, so any key but the empty one is refused.
    /// </summary>
    public static void RefuseKey( string licenseKey, Type licenserType )
    {
      if( licenseKey.Length != 0 )
        throw new LicenseException( licenserType, null, "The license key could not be verified." );
    }

    /// <summary>
    /// Tells that a feature needs a newer licence. It only writes to the trace, since it may run
    /// on a background thread where no window can be shown.
    /// </summary>
    public void DisplayFeatureRequireUpgrade( int versionMajor, int versionMinor, LicensedProduct product, string feature )
    {
      Trace.WriteLine( "The " + product + " v" + versionMajor + "." + versionMinor + " license does not include the " + feature + "." );
    }

    #region Private fields

    private string m_licenseKey;
    private bool m_isTrial;
    private LicensedProduct m_product;
    private int m_versionMajor;
    private int m_versionMinor;

    #endregion
  }
}
