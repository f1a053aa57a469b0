using System;
using System.Collections.Generic;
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

      // The central headers tell where each entry starts and how much data it holds; its local
      // header and the descriptor after its data are measured here, up to the next entry or the
      // central directory, so that an entry added in place starts after them.
      for( int index = 0; index < this.Items.Count; index++ )
      {
        StorageItem item = this.Items[ index ];

        if( item.Location.DiskNumber != endHeader.CentralDiskNumber )
          continue;

        zipStream.Seek( item.Location.Offset + 26, SeekOrigin.Begin );
        item.Location.HeaderSize = 30 + zipStream.BinaryReader.ReadUInt16() + zipStream.BinaryReader.ReadUInt16();

        long nextOffset = ( index + 1 < this.Items.Count ) ? this.Items[ index + 1 ].Location.Offset : endHeader.CentralDirectoryOffset;
        item.Location.FooterSize = Math.Max( 0, nextOffset - item.Location.Offset - item.Location.HeaderSize - item.Location.DataSize );
      }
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

    #region Writing

    /// <summary>
    /// A change that is in the central directory alone, such as the zip comment or the extra
    /// headers of an entry, marks the handler dirty: the central directory is written again even
    /// when no entry changed.
    /// </summary>
    public override void Update( FileSystemEventsSession session )
    {
      bool centralDirectoryOnly = ( this.ZipHandler.Dirty == Dirtiness.Dirty ) && this.StorageFile.Exists;
      foreach( StorageItem item in this.Items )
        centralDirectoryOnly &= ( item.State == StorageItemState.UpToDate );
      foreach( Storage slave in this.Slaves )
        centralDirectoryOnly = false;

      this.ZipHandler.Dirty = Dirtiness.None;
      base.Update( session );

      if( centralDirectoryOnly )
      {
        Stream stream = new ZipStream( this.StorageFile.OpenWrite( false ) );
        try
        {
          this.Complete( session, stream );
        }
        finally
        {
          stream.Close();
        }
      }
    }

    protected override bool HasEndingHeader
    {
      get { return true; }
    }

    protected override AbstractFile OnOpenWriteOpeningStorageFile( StorageItem item, AbstractFile storageFile, object context )
    {
      if( this.Slave )
        return storageFile;

      return this.ZipHandler.OpenWrite( null, storageFile, false );
    }

    protected override Stream OnOpenWriteStreamOpened( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      return new ZipStream( stream );
    }

    protected override Stream OnUpdateStreamOpened( FileSystemEventsSession session, Stream stream, CommitFile commitFile )
    {
      if( commitFile != null )
        this.ZipHandler.OpenWrite( session, this.StorageFile, false );

      return new ZipStream( stream );
    }

    /// <summary>
    /// The data is written: its size is the entry's compressed size, and the entry keeps a
    /// descriptor or has its local header written again with the CRC and sizes.
    /// </summary>
    protected override void OnClosingWriteStream( NotifyStream notifyStream, Stream destStream, StorageItem item )
    {
      ( ( ItemHeader )item ).CompressedSize = item.Location.DataSize;

      this.GetItemHandler( item ).WriteDescriptorHeader( destStream );
    }

    /// <summary>
    /// An entry without data, such as a folder, is complete once its local header is written.
    /// </summary>
    protected override long UpdateEmptyItems( IEnumerable<StorageItem> emptyItems, Stream destStream, long offset )
    {
      foreach( StorageItem item in emptyItems )
      {
        if( item.State == StorageItemState.NeedUpdate )
          this.GetItemHandler( item ).WriteLocalHeader( null, destStream.Find<ZipStream>() );
      }

      return base.UpdateEmptyItems( emptyItems, destStream, offset );
    }

    /// <summary>
    /// The central directory and the end records follow the last entry, and end the file.
    /// </summary>
    protected override void Complete( FileSystemEventsSession session, Stream stream )
    {
      if( this.Slave )
        return;

      long endOffset = 0;
      foreach( StorageItem item in this.Items )
        endOffset = Math.Max( endOffset, item.Location.Offset + item.Location.TotalSize );

      if( stream.CanSeek )
        stream.Seek( endOffset, SeekOrigin.Begin );

      this.ZipHandler.Flush( session, new PassThroughStream( stream ) );

      if( stream.CanSeek )
        stream.SetLength( stream.Position );
    }

    /// <summary>
    /// Looked up without a reference, which can't be taken while the archive is rebuilt.
    /// </summary>
    private ZipItemHandler GetItemHandler( StorageItem item )
    {
      foreach( StorageItemHandler itemHandler in this.Handler.ItemHandlers )
      {
        if( itemHandler.Item == item )
          return ( ZipItemHandler )itemHandler;
      }

      throw new FileSystemInternalException( "The entry " + item.FullName + " has no handler." );
    }

    private ZipHandler ZipHandler
    {
      get { return ( ZipHandler )this.Handler; }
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
  internal class ZipStream : PassThroughStream, IZipStream
  {
    public ZipStream( Stream inner )
      : base( inner )
    {
      this.Transient = false;
    }

    public bool AllowBreak
    {
      get { return m_allowBreak; }
      set { m_allowBreak = value; }
    }

    public void WriteNoBreak( Stream stream, byte[] buffer, int offset, int count )
    {
      stream.Write( buffer, offset, count );
    }

    private bool m_allowBreak = true;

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
