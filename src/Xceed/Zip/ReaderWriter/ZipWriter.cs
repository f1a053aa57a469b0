using System;
using System.Collections.Generic;
using System.Text;
using Xceed.Zip.ReaderWriter;
using Xceed.Utils.Streams;
using Xceed.Compression;
using System.IO;


namespace Xceed.Zip.ReaderWriter
{
  /// <summary>
  /// Class used for writing zip archives. 
  /// </summary>
  public class ZipWriter : IDisposable
  {  
    #region constructors
    /// <summary>
    /// Initializes a new instance of the ZipWriter class. Provides control of the underlying stream.
    /// </summary>
    /// <param name="innerStream">The Stream to be used during writing in which Entries will be sequentially added.</param>
    /// <exception cref="System.ArgumentNullException">innerStream is null.</exception>
    public ZipWriter( Stream innerStream )
    {
      if( innerStream == null )
        throw new ArgumentNullException( "innerStream" );

      // Runs before any stream wrapping, so an unlicensed caller never touches the output stream.
      Licenser.VerifyLicense();

      // Offsets for local headers and the central directory are read from Position, so a
      // non-seekable stream is wrapped to keep a position count.
      if( !innerStream.CanSeek )
        innerStream = new PositionedStream( innerStream );

      m_innerStream = innerStream;     
      m_itemInfoList = new List<ReaderWriterItemInfo>();
      m_uncompressedSize = 0;
      m_centralDirectorySize = 0;
      // A new writer waits for the first local header; nothing is written until data or the next
      // header arrives.
      m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;
    }

    ~ZipWriter()
    {
      this.Dispose( false );
    }
    #endregion

    #region public methods

    /// <summary>
    /// Sets the local header then writes the header on the stream.
    /// </summary>
    /// <param name="zipItemLocalHeader">The local header of the entry.</param>
    public void WriteItemLocalHeader( ZipItemLocalHeader zipItemLocalHeader )
    {
      byte[] buffer;
      // The previous header was accepted but no data followed, so it is written now as an empty
      // stored item with zero sizes and CRC.
      if (m_zipWriterState == ZipWriterState.WRITE_LOCAL_HEADER)
      {
        // Data with no compression, declared here in case we need to close the
        // stream from a previous item and only a local header is supplied
        m_currentItemInfo.Streaming = false;
        m_currentItemInfo.Encrypted = false;
        m_currentItemInfo.HasDescriptorHeader = false;
        m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Stored;
        m_currentItemInfo.CompressionLevel = CompressionLevel.Normal;

        // Zero sized items don't have data
        m_currentItemInfo.Crc32 = 0;
        m_currentItemInfo.CompressedSize = 0;
        m_currentItemInfo.UncompressedSize = 0;

        m_currentItemInfo.LocalHeaderOffset = m_innerStream.Position;
        buffer = m_currentItemInfo.WriteLocalHeader(ReaderWriterItemInfo.AvailableExtraHeaders);
        m_innerStream.Write(buffer, 0, buffer.Length);

        m_itemInfoList.Add(m_currentItemInfo);
        m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;
      }
      else
      {
        // The previous item had data, so its compression stream is closed and its descriptor
        // written before a new item starts.
        if( m_zipWriterState == ZipWriterState.WRITE_DATA )
        {
          m_zipWriterState = ZipWriterState.WRITE_DATA_DESCRIPTOR;
          WriteItemDataDescriptor( m_currentItemInfo );
          m_zipWriterState = ZipWriterState.ACQUIRE_LOCAL_HEADER;
        }
      }

      // We're just closing the previous item (nothing passed in has to be written)
      if (zipItemLocalHeader == null)
        return;

      // Reached only after CloseZipFile has set this state, since the branches above never set it.
      if( m_zipWriterState == ZipWriterState.WRITE_CENTRAL_DIRECTORY )
        throw new InvalidOperationException( "The Zip file has been completed. No new items can be added." );

      m_compressionMethod = zipItemLocalHeader.CompressionMethod;
      m_compressionLevel = zipItemLocalHeader.CompressionLevel;
      m_encryptionMethod = zipItemLocalHeader.EncryptionMethod;
      m_encryptionPassword = zipItemLocalHeader.EncryptionPassword;

      // The header's values are already copied into the writer fields above when this throws, but
      // no item info is created.
      if( string.IsNullOrEmpty( zipItemLocalHeader.FileName ) )
        throw new ArgumentNullException( "FileName can't be null or empty." );

      m_currentZipItemLocalHeader = zipItemLocalHeader;
      m_currentItemInfo = new ReaderWriterItemInfo( zipItemLocalHeader );
      m_currentItemInfo.FileComment = zipItemLocalHeader.Comment;
      m_currentItemInfo.IsFolder = zipItemLocalHeader.IsFolder;
      m_compressedSize = 0;
      m_uncompressedSize = 0;
      m_currentItemInfo.CompressionLevel = m_compressionLevel;

      // Any non-empty password marks the item encrypted, whatever EncryptionMethod says; a null or
      // empty password leaves it plain.
      if( !string.IsNullOrEmpty( m_encryptionPassword ) )
      {
        m_currentItemInfo.Encrypted = true;
      }

      m_currentItemInfo.EncryptionMethod = m_encryptionMethod;

      switch( m_compressionMethod )
      {
        case CompressionMethod.Stored:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Stored;
          break;
        case CompressionMethod.Deflated64:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Deflated64;
          break;
        case CompressionMethod.Deflated:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.Deflated;
          break;
        case CompressionMethod.LZMA:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.LZMA;
          // LZMA data here is written with an end marker, since the size may not be known while
          // streaming.
          m_currentItemInfo.UsesLZMAEndOfStreamMarker = true;
          break;
        case CompressionMethod.BZip2:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.BZip2;
          break;
        case CompressionMethod.BWT:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.BWT;
          break;
        case CompressionMethod.PPMd:
          m_currentItemInfo.CompressionMethod = ZipCompressionMethod.PPMd;
          break;
        default:
          {
            string compressionMethodString = Enum.GetName(typeof(CompressionMethod), m_compressionMethod);
            throw new ZipWriterException("Compression method " + ( compressionMethodString ?? m_compressionMethod.ToString() ) + " is not supported by " + this.GetType());
          }
      }

      // The header is only held; it is written by the first WriteItemData call or by the next
      // WriteItemLocalHeader.
      m_zipWriterState = ZipWriterState.WRITE_LOCAL_HEADER;
    }

    /// <summary>
    /// Writes the entry datas to the archive from a full byte array. This method call can be repeated several times.
    /// </summary>
    /// <exception cref="Xceed.Zip.ReaderWriter.ZipWriterException">The current item's local header is a folder.</exception>
    public void WriteItemData( byte[] buffer, int offset, int count )
    {
      // A null buffer or non-positive count is silently ignored and does not write a pending
      // header.
      if( ( buffer == null ) || ( count <= 0 ) )
        return;

      // A folder item with data throws; a folder with no data is written as an empty item later.
      if( m_currentItemInfo.IsFolder )
        throw new ZipWriterException( "A folder item cannot have any data." );

      if( m_zipWriterState == ZipWriterState.WRITE_LOCAL_HEADER )
      {
        // There's a local header to write
        m_innerStream.Flush();
        m_currentItemInfo.LocalHeaderOffset = m_innerStream.Position;

        byte[] localHeaderBytes = m_currentItemInfo.WriteLocalHeader( ReaderWriterItemInfo.AvailableExtraHeaders );
        m_innerStream.Write(localHeaderBytes, 0, localHeaderBytes.Length);

        m_itemInfoList.Add( m_currentItemInfo );

        // The compressed size is later taken as the distance from this position, so it includes
        // any encryption header and trailer.
        m_streamPositionBeforeCompression = m_innerStream.Position;

        InitializeZipWriter( m_currentItemInfo );
        m_zipWriterState = ZipWriterState.WRITE_DATA;
      }

      if( m_zipWriterState != ZipWriterState.WRITE_DATA )
        throw new InvalidOperationException( "You must call WriteItemLocalHeader() before calling WriteItemData()." );

      // Overflow throws instead of wrapping; a negative count never gets here.
      checked
      {
        m_uncompressedSize += (uint)count;
      }

      this.m_zipWriterStream.Write( buffer, offset, count );

      OnByteProgression( m_uncompressedSize );
    }

    /// <summary>
    /// Writes the entry data  to the archive from a stream. This method call can be repeated several times.
    /// </summary>
    public long WriteItemData( Stream itemData )
    {
      return WriteItemData( itemData, DEFAULT_BLOCK_SIZE );
    }

    /// <summary>
    /// Writes the entry data  to the archive from a stream, using a user defined buffer size. 
    /// This method call can be repeated several times.
    /// </summary>
    /// <param name="itemData">A Stream containing the data</param>
    /// <param name="bufferSize">The size of I/O blocks that will be used during the compression.</param>
    public long WriteItemData( Stream itemData, int bufferSize )
    {
      byte[] buffer = new byte[bufferSize];
      return WriteItemData( itemData, buffer, 0, buffer.Length );
    }

    /// <summary>
    /// Writes the entry data to the archive from a stream, using a user given block of shared memory as an I/O buffer.
    /// This method call can be repeated several times.
    /// </summary>
    /// <param name="itemData">A Stream containing the data</param>
    /// <param name="buffer">A buffer to use as a block of shared memory for I/O.</param>
    /// <param name="offset">The offset within buffer to start writing.</param>
    /// <param name="count">The number of bytes to write in buffer.</param>
    public long WriteItemData( Stream itemData, byte[] buffer, int offset, int count )
    {
      long totalSize = 0;
      int size;

      // Reads until the source returns zero, so a stream that is never exhausted keeps this loop
      // running. Example: 20000 bytes with the 8192 default gives writes of 8192, 8192 and 3616.
      while( ( size = itemData.Read( buffer, offset, count ) ) > 0 )
      {
        WriteItemData( buffer, offset, size );
        checked
        {
          totalSize += size;
        }
      }

      return totalSize;
    }

    /// <summary>
    /// Writes the remaining headers of the zip archive to finish its structure.
    /// </summary>
    public void CloseZipFile()
    {
      CloseZipFile( null );
    }

    public void CloseZipFile( ZipEndHeader endHeader )
    {
      // Repeated calls do nothing, which lets Dispose call this after an explicit close.
      if( m_zipFileClosed )
        return;

      if( endHeader == null )
        endHeader = new ZipEndHeader();

      // Write the local header for the last item
      WriteItemLocalHeader( null );

      // Set after the last item is closed, so WriteItemLocalHeader then refuses new items.
      m_zipWriterState = ZipWriterState.WRITE_CENTRAL_DIRECTORY;

      // Write our central directory
      WriteCentralHeader();

      // Write the ZIP64 end-of-central-directory record.
      ulong zip64EndHeaderOffset = WriteZip64EndHeader();

      //Write the Zip64 End Header Locator
      WriteZip64EndHeaderLocator( zip64EndHeaderOffset );

      // Write the end of the zip file
      WriteZipEndHeader( endHeader );      

      // Close streams
      CloseInnerStreams();

      m_itemInfoList.Clear();

      m_zipFileClosed = true;
    }

    public void Dispose()
    {
      this.Dispose( true );
      GC.SuppressFinalize( this );
    }

    #endregion public methods

    #region protected methods

    protected virtual void Dispose( bool explicitDispose )
    {
      // A null list means Dispose already ran, so a second Dispose does nothing.
      if( m_itemInfoList != null )
      {
        if( explicitDispose )
        {
          // Errors while closing are swallowed so Dispose never throws; an archive that failed
          // here may be incomplete.
          try
          {
            CloseZipFile();
          }
          catch
          {
          }
        }

        m_zipWriterStream = null;
        m_compressedStream = null;
        m_checksumStream = null;
        m_innerStream = null;

        m_currentZipItemLocalHeader = null;
        m_currentItemInfo = null;
        m_encryptionPassword = null;
        m_itemInfoList = null;
      }
    }

    #endregion

    #region internal methods
    internal void CloseInnerStreams()
    {
      try
      {
        if( m_zipWriterStream != null )
        {
          // Closing the outermost stream pushes buffered compressed and encrypted bytes down to
          // the inner stream.
          m_zipWriterStream.Close();
        }
      }
      catch
      {
      }

      m_zipWriterStream = null;
      m_compressedStream = null;
      m_checksumStream = null;

      try
      {
        if( m_innerStream != null )
        {
          // The inner stream is only flushed, never closed; the caller keeps ownership of it.
          m_innerStream.Flush();
        }
      }
      catch
      {
      }
      finally
      {
        m_innerStream = null;
      }
    }

    internal void InitializeZipWriter( ReaderWriterItemInfo itemInfo )
    {
      // The pass-through wrapper sits between the chain and the inner stream.
      Stream zipWriterStream = new PassThroughStream( m_innerStream );
      if( !string.IsNullOrEmpty( m_encryptionPassword ) )
      {
        EncryptionMethod method = itemInfo.EncryptionMethod;
        switch( method )
        {
          case EncryptionMethod.Compatible:
            ushort time = 0;
            ushort date = 0;
            // Only the DOS time is handed to the ZipCrypto stream.
            Xceed.Utils.Dates.Dates.ToDosDateTime( itemInfo.LastModifiedDateTime, out date, out time );

            zipWriterStream = new ZipCryptoStream( zipWriterStream, m_encryptionPassword, (uint)time, true, true );
            break;

          case EncryptionMethod.WinZipAes:
            zipWriterStream = new AesEncryptionStream( zipWriterStream, m_encryptionPassword, itemInfo.EncryptionStrength, true );

            break;

          default:
            {
              string encryptionMethodString = Enum.GetName( typeof( EncryptionMethod ), itemInfo.EncryptionMethod );
              throw new ZipWriterException( "Encryption method " + ( encryptionMethodString ?? itemInfo.EncryptionMethod.ToString() ) + " is not supported by " + this.GetType() );
            }
        }
      }

      if( m_compressionMethod == CompressionMethod.LZMA )
      {
        m_compressedStream = new CompressedStream( zipWriterStream, new ManagedLZMACompressor( m_compressionLevel, LZMAHeaderType.Zip ) );
      }
      else
      {
        m_compressedStream = new CompressedStream( zipWriterStream, m_compressionMethod, m_compressionLevel );
      }

      // AES items get no CRC stream, so their Crc32 stays at its earlier value, zero for a new
      // item.
      if( itemInfo.Encrypted && itemInfo.EncryptionMethod == EncryptionMethod.WinZipAes )
      {
        m_checksumStream = null;
        m_zipWriterStream = m_compressedStream;
      }
      else
      {
        m_checksumStream = new Crc32Stream( m_compressedStream, ChecksumType.CRC32 );
        m_zipWriterStream = m_checksumStream;
      }
    }

    internal void WriteItemDataDescriptor( ReaderWriterItemInfo itemInfo )
    {
      // Must close before measuring Position, or buffered compressed bytes would be missed.
      m_zipWriterStream.Close();
      m_zipWriterStream = null;

      checked
      {
        // Example: data starting at 100 and ending at 1600 gives a compressed size of 1500.
        m_compressedSize = m_innerStream.Position - m_streamPositionBeforeCompression;
      }
      itemInfo.CompressedSize = m_compressedSize;
      itemInfo.UncompressedSize = m_uncompressedSize;
      // Read only after Close, so the checksum covers all data written.
      if( m_checksumStream != null )
        itemInfo.Crc32 = (uint)m_checksumStream.Checksum;

      m_zipWriterState = ZipWriterState.WRITE_DATA_DESCRIPTOR;
      byte[] descriptorBytes = itemInfo.WriteDescriptorHeader();
      m_innerStream.Write( descriptorBytes, 0, descriptorBytes.Length );
    }

    internal void WriteCentralHeader()
    {
      // The central directory begins right after the last descriptor; its size sums every header
      // written here.
      m_centralDirectoryOffset = m_innerStream.Position;
      m_centralDirectorySize = 0;
      foreach( ReaderWriterItemInfo itemInfo in m_itemInfoList )
      {
        try
        {
          byte[] bytes = itemInfo.WriteCentralHeader( ReaderWriterItemInfo.AvailableExtraHeaders );
          m_innerStream.Write( bytes, 0, bytes.Length );
          checked
          {
            m_centralDirectorySize += bytes.Length;
          }
        }
        catch( Exception e )
        {
          // Any failure is wrapped so callers see a ZipWriterException with the cause inside.
          throw new ZipWriterException( "Error while writing central header.", e );
        }
      }
    }

    internal void WriteZip64EndHeaderLocator( ulong zip64EndHeaderOffset )
    {
      byte[] locatorBytes = null;

      using( MemoryStream memoryStream = new MemoryStream() )
      {
        using( BinaryWriter writer = new BinaryWriter( memoryStream ) )
        {
          // Signature
          writer.Write( ZipEndHeader.Zip64LocatorSignature );
          // Number of volume with end header
          writer.Write( (uint)0 );
          // Offset of the Zip64 End Header
          writer.Write( zip64EndHeaderOffset );
          // Total number of archive volume
          writer.Write( (uint)1 );
        }
        locatorBytes = memoryStream.ToArray();
      }

      m_innerStream.Write( locatorBytes, 0, locatorBytes.Length );
    }

    internal ulong WriteZip64EndHeader()
    {
      byte[] headerBytes = null;  
      ulong zip64EndHeaderOffset = 0;

      using( MemoryStream memoryStream = new MemoryStream() )
      {
        using( BinaryWriter writer = new BinaryWriter( memoryStream ) )
        {
          zip64EndHeaderOffset = (ulong)m_innerStream.Position;
          // Signature
          writer.Write( ZipEndHeader.Zip64Signature );

          // SizeOfFixedFields
          writer.Write( (ulong)44 ); // constant 

          // Made by version
          writer.Write( (ushort)ZipVersionField.VerZip64 ); // This means that we're using Zip spec 4.5

          // Needed version
          writer.Write( (ushort)ZipVersionField.VerZip64 ); // 4.5 supporting Zip64

          // Disk number
          writer.Write( (uint)0 );

          // Disk number with central directory for archive
          writer.Write( (uint)0 );

          // Number of central directory header for volume
          writer.Write( (ulong)m_itemInfoList.Count );

          // Number of central directory header for archive
          writer.Write( (ulong)m_itemInfoList.Count );

          // Size of central directory
          writer.Write( (ulong)m_centralDirectorySize );

          // Offset of startof central directory
          writer.Write( (ulong)m_centralDirectoryOffset );
        }
        headerBytes = memoryStream.ToArray();
      }

      m_innerStream.Write( headerBytes, 0, headerBytes.Length );

      return zip64EndHeaderOffset;
    }

    internal void WriteZipEndHeader( ZipEndHeader endHeader )
    {
      byte[] headerBytes = null;

      using( MemoryStream memoryStream = new MemoryStream() )
      {
        using( BinaryWriter writer = new BinaryWriter( memoryStream ) )
        {
          writer.Write( ZipEndHeader.Signature );
          writer.Write( (ushort)0 );           //Number of fragments of current volume
          writer.Write( (ushort)0 );           //Number of volume containing start of central directory Zip 
          writer.Write( ItemHeader.SafeUInt16( m_itemInfoList.Count ) ); //Number of central directory header for volume
          writer.Write( ItemHeader.SafeUInt16( m_itemInfoList.Count ) ); //Number of central directory header for archive          
          writer.Write( ItemHeader.SafeUInt32( m_centralDirectorySize ) ); //Size of the central directory
          writer.Write( ItemHeader.SafeUInt32( m_centralDirectoryOffset ) ); //Offset of central directory

          // The comment length is written as stored; the comment bytes use Encoding.Default, so
          // the two must match for the archive to read back.
          writer.Write( endHeader.m_zipCommentLength );
          if( endHeader.m_zipCommentLength > 0 )
          {
            Encoding usedEncoding = Encoding.Default;
            writer.Write( usedEncoding.GetBytes( endHeader.m_zipComment ) );
          }
        }
        headerBytes = memoryStream.ToArray();
      }
      m_innerStream.Write( headerBytes, 0, headerBytes.Length );
      m_currentItemInfo = null;
    }
    #endregion

    #region Privates & Internals

    private long m_uncompressedSize;
    private long m_compressedSize;
    private long m_streamPositionBeforeCompression;

    private CompressedStream m_compressedStream;
    private Crc32Stream m_checksumStream;
    private Stream m_zipWriterStream;
    private static int DEFAULT_BLOCK_SIZE = 8192;

    private CompressionMethod m_compressionMethod = CompressionMethod.Deflated64;
    private CompressionLevel m_compressionLevel = CompressionLevel.Normal;
    private EncryptionMethod m_encryptionMethod = EncryptionMethod.Compatible;
    private string m_encryptionPassword;

    private List<ReaderWriterItemInfo> m_itemInfoList;

    private long m_centralDirectoryOffset;
    private Int64 m_centralDirectorySize;

    private ZipItemLocalHeader m_currentZipItemLocalHeader;
    private ReaderWriterItemInfo m_currentItemInfo;

    private ZipWriterState m_zipWriterState;
    private Stream m_innerStream;
    private bool m_zipFileClosed = false;

    #endregion    

    #region Events
    public event EventHandler<ZipWriterByteProgressionEventArgs> ByteProgression;


    #region event

    internal void OnByteProgression( long totalProcessed )
    {
      // Raised after every buffer written, with the running uncompressed total for the current
      // item, not the byte count of the last call.
      if( this.ByteProgression != null )
      {
        ZipWriterByteProgressionEventArgs args = new ZipWriterByteProgressionEventArgs( this.m_currentZipItemLocalHeader, totalProcessed );
        this.ByteProgression( this, args );
        args = null;
      }
    }

    #endregion 

    #endregion //Events
  }
}
