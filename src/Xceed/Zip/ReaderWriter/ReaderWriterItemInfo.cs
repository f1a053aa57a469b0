using System;

namespace Xceed.Zip.ReaderWriter
{
  internal enum ZipWriterState
  {
    ACQUIRE_LOCAL_HEADER,
    WRITE_LOCAL_HEADER,
    WRITE_DATA,
    WRITE_DATA_DESCRIPTOR,
    WRITE_CENTRAL_DIRECTORY
  }

  /// <summary>
  /// The record of one entry written by the ZipWriter: its data is streamed, so its CRC and
  /// sizes follow it in a descriptor with 64-bit sizes.
  /// </summary>
  internal class ReaderWriterItemInfo : ItemHeader
  {
    public ReaderWriterItemInfo( ZipItemLocalHeader localHeader )
      : base( localHeader.FileName )
    {
      this.Streaming = true;
      this.HasDescriptorHeader = true;
      this.LastModifiedDateTime = DateTime.Now;
    }

    public static ExtraHeaderList AvailableExtraHeaders
    {
      get { return ZipHandler.AvailableExtraHeaders; }
    }
  }
}
