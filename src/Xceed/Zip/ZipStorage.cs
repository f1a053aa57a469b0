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
        zipStream.ChangeDisk( endHeader.CentralDiskNumber, DiskRequiredReason.Reading );

      zipStream.Seek( endHeader.CentralDirectoryOffset, SeekOrigin.Begin );

      base.ReadItems( session, source );

      // The central headers tell where each entry starts and how much data it holds; its local
      // header and the descriptor after its data are measured here, up to the next entry or the
      // central directory, so that an entry added in place starts after them. A split zip file
      // is never changed in place.
      for( int index = 0; index < this.Items.Count && !this.ZipHandler.CanSplit; index++ )
      {
        StorageItem item = this.Items[ index ];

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
      byte[] signature = ( ( ZipReadStream )source ).BinaryReader.ReadBytes( 4 );

      if( signature.Length < 4 || BitConverter.ToUInt32( signature, 0 ) != ItemHeader.CentralSignature )
      {
        endOfStorage = true;
        return null;
      }

      return base.ReadItem( session, source, ref endOfStorage );
    }

    /// <summary>
    /// The parts of a split zip file are read as one stream, from the current part on.
    /// </summary>
    protected override Stream OnReadStreamOpened( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      if( this.Slave || !this.ZipHandler.CanSplit )
        return stream;

      ZipReadStream zipStream = stream as ZipReadStream;
      if( zipStream == null )
        return new ZipReadStream( stream, this, session );

      zipStream.StartAtCurrentPart();
      return zipStream;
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
      bool centralDirectoryOnly = ( this.ZipHandler.Dirty == Dirtiness.Dirty ) && this.StorageFile.Exists && !this.ZipHandler.CanSplit;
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

    /// <summary>
    /// The handler holds the disk being written before the first entry is, so that the entry keeps
    /// a descriptor only where its local header can't be written again.
    /// </summary>
    protected override Stream OnOpenWriteStreamOpened( FileSystemEventsSession session, StorageItem item, Stream stream, object context )
    {
      if( !this.Slave && ( this.ZipHandler.CurrentDiskNumber == UInt32.MaxValue ) )
        this.ZipHandler.OpenWrite( session, this.StorageFile, false );

      return new ZipStream( stream );
    }

    /// <summary>
    /// A split zip file is never changed in place: it is written again whole, in one file.
    /// </summary>
    protected override Stream OnUpdateStreamOpened( FileSystemEventsSession session, Stream stream, CommitFile commitFile )
    {
      if( commitFile == null && !this.Slave && this.ZipHandler.CanSplit )
      {
        stream.Close();
        return null;
      }

      if( m_lastPart != null )
        this.DiskChanged( true, 0, this.StorageFile );

      return new ZipStream( stream );
    }

    /// <summary>
    /// The zip file is written again under its own name, while its old last part, renamed, is
    /// still read.
    /// </summary>
    protected override AbstractFile OnUpdateCreatingCommitFile( FileSystemEventsSession session, AbstractFile matchingFile, AbstractFolder alternateWorkingFolder )
    {
      if( this.Slave || !this.ZipHandler.CanSplit )
        return matchingFile;

      AbstractFile zipFile = this.ZipHandler.LastZipFile;
      m_lastPart = zipFile.ParentFolder.GetFile( zipFile.Name );
      return m_lastPart;
    }

    /// <summary>
    /// The entries of a split zip file are read from their own part, after their local header.
    /// </summary>
    protected override long OnMoveItemsSeekToData( FileSystemEventsSession session, Stream sourceStream, StorageItem item )
    {
      if( m_lastPart == null )
        return base.OnMoveItemsSeekToData( session, sourceStream, item );

      ZipStream zipStream = sourceStream.Find<ZipStream>();
      zipStream.ChangeDisk( item.Location.DiskNumber, DiskRequiredReason.Reading );

      BinaryReader reader = new BinaryReader( zipStream );
      zipStream.Seek( item.Location.Offset + 26, SeekOrigin.Begin );
      long headerSize = 30 + reader.ReadUInt16() + reader.ReadUInt16();

      return zipStream.Seek( item.Location.Offset + headerSize, SeekOrigin.Begin );
    }

    /// <summary>
    /// Opens the part that the handler changed to; while a split zip file is written again, its
    /// last part is the renamed one.
    /// </summary>
    internal Stream OpenPart( uint diskNumber )
    {
      AbstractFile part = this.ZipHandler.CurrentZipFile;

      if( m_lastPart == null )
        this.DiskChanged( false, diskNumber, part );
      else if( diskNumber == this.ZipHandler.LastDiskNumber )
        part = m_lastPart;

      return part.OpenRead( FileShare.Read );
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

      this.ZipHandler.OpenWrite( session, this.StorageFile, false );
      m_lastPart = null;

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

    private AbstractFile m_lastPart;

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
  /// A stream on a zip file. On a split zip file it reads on from the end of a part into the
  /// next one; its positions then go on counting from the start of the part it started at.
  /// </summary>
  internal class ZipStream : PassThroughStream, IZipStream
  {
    public ZipStream( Stream inner )
      : this( inner, null, null )
    {
    }

    public ZipStream( Stream inner, ZipStorage storage, FileSystemEventsSession session )
      : base( inner )
    {
      this.Transient = false;
      m_storage = storage;
      m_session = session;

      if( storage != null )
        m_diskNumber = ( ( ZipHandler )storage.Handler ).CurrentDiskNumber;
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

    public override long Length
    {
      get { return m_partOffset + base.Length; }
    }

    public override long Position
    {
      get { return m_partOffset + base.Position; }
      set { this.Seek( value, SeekOrigin.Begin ); }
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      if( origin == SeekOrigin.Begin )
        offset -= m_partOffset;

      return m_partOffset + base.Seek( offset, origin );
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = base.Read( buffer, offset, count );

      if( read == 0 && count > 0 && m_storage != null && m_diskNumber < ( ( ZipHandler )m_storage.Handler ).LastDiskNumber )
      {
        long partEnd = this.Length;

        this.ChangeDisk( m_diskNumber + 1, DiskRequiredReason.Reading );
        m_partOffset = partEnd;
        read = base.Read( buffer, offset, count );
      }

      return read;
    }

    /// <summary>
    /// Goes on with another part of the zip file, from its start.
    /// </summary>
    public void ChangeDisk( uint diskNumber, DiskRequiredReason reason )
    {
      ZipHandler handler = ( ZipHandler )m_storage.Handler;

      handler.ChangeDisk( m_session as ZipEventsSession, diskNumber, reason );

      this.InnerStream.Close();
      this.InnerStream = m_storage.OpenPart( diskNumber );
      m_diskNumber = diskNumber;
      m_partOffset = 0;
    }

    /// <summary>
    /// Positions count again from the start of the part the stream is on.
    /// </summary>
    public void StartAtCurrentPart()
    {
      m_partOffset = 0;
    }

    private ZipStorage m_storage;
    private FileSystemEventsSession m_session;
    private uint m_diskNumber;
    private long m_partOffset;
    private bool m_allowBreak = true;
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

    public ZipReadStream( Stream inner, ZipStorage storage, FileSystemEventsSession session )
      : base( inner, storage, session )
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
      : base( inner, storage, session )
    {
      this.Transient = transient;
    }
  }
}
