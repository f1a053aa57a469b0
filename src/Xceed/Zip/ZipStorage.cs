using System;
using System.IO;
using Xceed.FileSystem;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  /// <summary>
  /// The zip layout on a storage: the entries are read from the central directory found through
  /// the end header, and each entry's data starts after its local header.
  /// </summary>
  internal class ZipStorage : Storage
  {
    public ZipStorage( ZipHandler handler, AbstractFile zipFile )
      : base( handler, zipFile )
    {
    }

    protected override StorageItem CreateItem()
    {
      return new ItemHeader();
    }

    #region Reading

    public override void ReadItems( FileSystemEventsSession session, Stream source )
    {
      ZipReadStream zipStream = ( ZipReadStream )source;
      EndHeader endHeader = ( ( ZipHandler )this.Handler ).ReadEndHeader( zipStream.BinaryReader, zipStream );

      if( endHeader.CentralDiskNumber != endHeader.DiskNumber )
        throw new NotSupportedException( "Split and spanned zip files are not supported yet." );

      zipStream.Seek( endHeader.CentralDirectoryOffset, SeekOrigin.Begin );

      base.ReadItems( session, source );
    }

    /// <summary>
    /// Each central header starts with its signature; anything else ends the directory.
    /// </summary>
    protected override StorageItem ReadItem( FileSystemEventsSession session, Stream source, ref bool endOfStorage )
    {
      BinaryReader reader = ( ( ZipReadStream )source ).BinaryReader;

      if( source.Length - source.Position < 4 || reader.ReadUInt32() != ItemHeader.CentralSignature )
      {
        endOfStorage = true;
        return null;
      }

      return base.ReadItem( session, source, ref endOfStorage );
    }

    /// <summary>
    /// Reads the entry's local header, so that its data is known to start right after it.
    /// </summary>
    protected override Stream OnPreparingReadStream( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      ItemHeader header = ( ItemHeader )item;

      stream.Seek( item.Location.Offset, SeekOrigin.Begin );

      BinaryReader reader = new BinaryReader( stream );
      if( reader.ReadUInt32() != ItemHeader.LocalSignature )
        throw new InvalidZipStructureException( "The local header of " + header.FileName + " could not be found.", this.StorageFile );

      int headerSize;
      header.ReadLocalHeader( reader, out headerSize );
      item.Location.HeaderSize = 4 + headerSize;

      return stream;
    }

    #endregion
  }

  /// <summary>
  /// Writes that must stay whole within one part of a split archive.
  /// </summary>
  internal interface IZipStream
  {
    bool AllowBreak { get; set; }

    void WriteNoBreak( Stream stream, byte[] buffer, int offset, int count );
  }

  /// <summary>
  /// A stream on a zip file.
  /// </summary>
  internal class ZipStream : PassThroughStream
  {
    public ZipStream( Stream inner )
      : base( inner )
    {
      this.Transient = false;
    }

    public void ChangeDisk( uint diskNumber, DiskRequiredReason reason )
    {
      throw new NotSupportedException( "Split and spanned zip files are not supported yet." );
    }
  }

  /// <summary>
  /// A zip stream read through its BinaryReader.
  /// </summary>
  internal class ZipReadStream : ZipStream
  {
    public ZipReadStream( Stream inner )
      : base( inner )
    {
    }

    public BinaryReader BinaryReader
    {
      get { return m_binaryReader; }
      set { m_binaryReader = value; }
    }

    private BinaryReader m_binaryReader;
  }

  /// <summary>
  /// The stream on which the central directory of a zip file is read.
  /// </summary>
  internal class ZipRefreshStream : ZipReadStream
  {
    public ZipRefreshStream( FileSystemEventsSession session, ZipStorage storage, Stream inner, bool transient )
      : base( inner )
    {
      this.Transient = transient;
    }
  }
}
