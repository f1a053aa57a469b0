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
  /// The record of one entry written by the ZipWriter. Writing zip files is not supported yet.
  /// </summary>
  internal class ReaderWriterItemInfo : ItemHeader
  {
    public ReaderWriterItemInfo( ZipItemLocalHeader localHeader )
    {
      throw new NotSupportedException( "Writing zip files is not supported yet." );
    }

    public static ExtraHeaderList AvailableExtraHeaders
    {
      get { throw new NotSupportedException( "Writing zip files is not supported yet." ); }
    }
  }
}
