namespace Xceed.Compression
{
  /// <summary>
  /// From no compression to the smallest output.
  /// </summary>
  public enum CompressionLevel
  {
    None = 0,
    Lowest = 1,
    Normal = 6,
    Highest = 9
  }

  /// <summary>
  /// The methods, by their zip method ids, since the zip headers are cast to and from them. BWT
  /// has no id in the zip format, so it takes an unused one.
  /// </summary>
  public enum CompressionMethod
  {
    Stored = 0,
    Deflated = 8,
    Deflated64 = 9,
    BZip2 = 12,
    LZMA = 14,
    PPMd = 98,
    BWT = 21
  }

  public enum ChecksumType
  {
    CRC32
  }

  public enum LZMAHeaderType
  {
    None,
    Zip
  }
}
