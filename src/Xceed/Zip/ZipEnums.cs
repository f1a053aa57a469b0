using System;

namespace Xceed.Zip
{
  [Flags]
  public enum ExtraHeaders
  {
    None = 0,
    Unicode = 1,
    FileTimes = 2,
    ExtendedTimeStamp = 4
  }

  /// <summary>
  /// The encoding of the names and comments: the OEM code page 437, or UTF-8.
  /// </summary>
  public enum TextEncoding
  {
    Default = 0,
    Unicode = 1
  }

  public enum UnicodeUsagePolicy
  {
    UseWhenAvailable,
    Always,
    NonASCIIOnly
  }

  public enum EncryptionMethod
  {
    Compatible,
    WinZipAes
  }

  internal enum SplitNameFormat
  {
    None,
    PkZip,
    WinZip,
    XceedZipActiveX
  }

  internal enum Dirtiness
  {
    None,
    Dirty
  }

  public enum DiskRequiredReason
  {
    Reading,
    Updating,
    Deleting
  }

  public enum DiskRequiredAction
  {
    Fail,
    Continue
  }

  internal enum FeatureID
  {
    Deflate64,
    Zip64,
    Spanning,
    ExtraHeaders,
    WinZipAes,
    BZip2_BWT,
    PPMd,
    NewSFX
  }

  /// <summary>
  /// The zip format version that an entry needs or was made by.
  /// </summary>
  internal enum ZipVersionField : ushort
  {
    VerRecent = 20,
    VerDeflate64 = 21,
    VerZip64 = 45,
    VerBZip2 = 46,
    VerLanguageEncoding = 63
  }

  /// <summary>
  /// The general purpose bits of an entry. Bits 1 and 2 hold the deflate level: 0 normal, 2
  /// maximum, 4 fast, 6 super fast; MaxCompLevel is their mask.
  /// </summary>
  [Flags]
  internal enum ZipGeneralBitFlags : ushort
  {
    Encrypted = 0x0001,
    LZMAEOSMarker = 0x0002,
    NormalCompLevel = 0x0000,
    HighCompLevel = 0x0002,
    MaxCompLevel = 0x0006,
    LowCompLevel = 0x0004,
    LowestCompLevel = 0x0006,
    DescriptorHeader = 0x0008,
    LanguageEncoding = 0x0800
  }

  /// <summary>
  /// The compression method ids of the zip format; Unknown matches any method.
  /// </summary>
  internal enum ZipCompressionMethod : ushort
  {
    Stored = 0,
    Deflated = 8,
    Deflated64 = 9,
    BZip2 = 12,
    LZMA = 14,
    BWT = 21,
    PPMd = 98,
    Unknown = 0xFFFF
  }

  [Flags]
  internal enum ZipInternalFlags : ushort
  {
    FileIsText = 0x0001
  }

  [Flags]
  internal enum ZipDOSAttributes : uint
  {
    Normal = 0x0000,
    ReadOnly = 0x0001,
    Hidden = 0x0002,
    System = 0x0004,
    Directory = 0x0010,
    Archive = 0x0020,
    Compressed = 0x0800
  }
}
