/*
 * Models one ZIP entry's metadata and converts it to and from three on-disk records: the central
 * directory header, the local header and the data descriptor. Readers take the fixed fields from a
 * BinaryReader. They decode the name as OEM or UTF-8 depending on the language-encoding flag, then
 * pass the extra-field bytes to ExtraHeader instances along with a TransientData object that
 * carries the raw text bytes. Writers first build each record as a MemoryStream byte array, so its
 * length is known, and then send it through the IZipStream found in the stream stack. The
 * StorageItem overrides connect this to a storage layer: ReadHeader parses a central header,
 * WriteHeader emits the local header, and WriteFooter emits the descriptor when the descriptor
 * flag is set.
 */
using System;
using System.IO;
using System.Text;

using Xceed.Compression;
using Xceed.Utils.Dates;
using Xceed.Utils.Storage;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  // In central header and local header.
  internal class ItemHeader : StorageItem
  {
    /// <summary>
    /// Creates an entry with an empty name; because the name is empty, none of ZipHandler's default
    /// extra headers are attached.
    /// </summary>
    public ItemHeader()
      : this( string.Empty )
    {
    }

    /// <summary>
    /// Delegates with a null list, which the three-argument constructor replaces with a new empty
    /// ExtraHeaderList.
    /// </summary>
    public ItemHeader( string filename )
      : this( filename, null )
    {
    }

    public ItemHeader( string filename, ExtraHeaderList extraHeaders )
    {
      // The defaults suit writing: Zip64 as the made-by version, the descriptor flag set, Normal
      // compression and MinValue dates, which the local header writer turns into zero date and
      // time words.
      m_versionMadeBy = ZipVersionField.VerZip64;
      m_versionNeeded = ZipVersionField.VerRecent;
      m_generalBitFlags = ZipGeneralBitFlags.DescriptorHeader;
      m_compressionLevel = CompressionLevel.Normal;
      m_lastModifiedDateTime = DateTime.MinValue;
      m_lastAccessedDateTime = DateTime.MinValue;
      m_creationDateTime = DateTime.MinValue;
      m_fileName = string.Empty;
      m_fileComment = string.Empty;
      m_canChangeDates = true;
      m_encryptionMethod = EncryptionMethod.Compatible;
      m_encryptionStrength = 256;
      m_encryptionVendorVersion = 2;

      // A null list is replaced by an empty one, so m_extraHeaders is non-null for the rest of the
      // class.
      if( extraHeaders == null )
        extraHeaders = new ExtraHeaderList();

      m_extraHeaders = extraHeaders;
      m_fileName = filename;

      // A trailing directory separator sets the Directory attribute bit and any other name clears
      // it; filename must not be null, since EndsWith is called on it before any check.
      this.IsFolder = filename.EndsWith( Path.DirectorySeparatorChar.ToString() );

      // Only named entries get the defaults; ReadCentralHeader clears the list before parsing in
      // any case.
      if( !string.IsNullOrEmpty( filename ) )
      {
        // Add the predefined extra headers that should always be present.
        foreach( ExtraHeader header in ZipHandler.DefaultExtraHeaders )
        {
          // Each default template is turned into an instance bound to this item through
          // CreateInstance(this) rather than added as is.
          m_extraHeaders.Add( header.CreateInstance( this ) );
        }
      }
    }

    /// <summary>
    /// Record signatures written as the first four bytes by the Write methods below; every Read
    /// method here expects the reader to be positioned just after the signature.
    /// </summary>
    public const uint CentralSignature = 0x02014b50;
    public const uint LocalSignature = 0x04034b50;
    public const uint DescriptorSignature = 0x08074b50;

    /// <summary>
    /// Scratch state for one header read or write, passed to every ExtraHeader Read and Write call
    /// so extra headers see the encoded name and comment bytes and can report values back.
    /// </summary>
    public class TransientData
    {
      public byte[] RawFileName;
      public byte[] RawFileComment;
      /// <summary>
      /// Set only when UnicodeOnNonASCIIOnly is on and a char at or above 0x80 is found; otherwise
      /// it stays false even for non-ASCII text.
      /// </summary>
      public bool FileNameContainsNonASCII;
      public bool FileCommentContainsNonASCII;
      public char[] FileNameArray;
      public char[] FileCommentArray;
      /// <summary>
      /// Stays zero unless an extra header's Read sets it, because textData is new in
      /// ReadCentralHeader and only ReadExtraHeaders receives it; the raw comment is then checked
      /// against it.
      /// </summary>
      public uint FileCommentCrc32;

      // Function
      public bool ContainsNonASCII()
      {
        return ( this.FileNameContainsNonASCII
          || this.FileCommentContainsNonASCII );
      }
    }

    private ZipVersionField m_versionMadeBy;
    private ZipVersionField m_versionNeeded;
    private ZipGeneralBitFlags m_generalBitFlags;
    private ZipCompressionMethod m_compressionMethod;
    private CompressionLevel m_compressionLevel;
    private uint m_crc32;
    private long m_compressedSize;
    private long m_uncompressedSize;
    private ZipInternalFlags m_internalFileAttribs;
    private ZipDOSAttributes m_externalFileAttribs;
    private DateTime m_lastModifiedDateTime;
    private DateTime m_lastAccessedDateTime;
    private DateTime m_creationDateTime;
    /// <summary>
    /// Gate checked by the three date setters; while it is false their assignments are silently
    /// ignored.
    /// </summary>
    private bool m_canChangeDates;
    private string m_fileName;
    private ExtraHeaderList m_extraHeaders;
    private string m_fileComment;
    /// <summary>
    /// Streaming changes reading, because local header values overwrite this item and parsed extra
    /// headers are kept. It also forces the Zip64 version and 8-byte descriptor sizes when writing.
    /// </summary>
    private bool m_streaming;
    /// <summary>
    /// Backs HasZip64ExtraHeader; it makes ReadDescriptorHeader expect 8-byte sizes and
    /// CurrentFooterSize report 24.
    /// </summary>
    private bool m_zip64;
    /// <summary>
    /// One field shared by DiskNumber() and LocalHeaderDisk.
    /// </summary>
    private uint m_diskNumberStart;
    private long m_localHeaderOffset;
    private EncryptionMethod m_encryptionMethod;
    private int m_encryptionStrength;
    private short m_encryptionVendorVersion;
    /// <summary>
    /// Raw DOS time word from the last central header read, or the value set through
    /// OriginalEncryptionKey. Zero means unknown, and the writers then keep the time computed from
    /// LastModifiedDateTime.
    /// </summary>
    private ushort m_originalLastModFileTime;
    /// <summary>
    /// When true, UTF-8 is used only for text that contains a char at or above 0x80, even with the
    /// language-encoding flag set; see GetEffectiveTextEncoding.
    /// </summary>
    private bool m_unicodeOnNonASCIIOnly;

    /// <summary>
    /// Measures by fully serializing a local header, so each read builds a complete byte array.
    /// </summary>
    public override long CurrentHeaderSize
    {
      get
      {
        // Build out the current header to measure its size.
        ItemHeader newHeader = this.Clone();
        // Works on a shallow clone because WriteLocalHeader rewrites GeneralBitFlags,
        // VersionNeeded and VersionMadeBy, and measuring must leave this item unchanged; the clone
        // still shares the ExtraHeaders list.
        byte[] newHeaderBytes = newHeader.WriteLocalHeader( ZipHandler.AvailableExtraHeaders );

        return newHeaderBytes.Length;
      }
    }

    public override long CurrentFooterSize
    {
      get
      {
        // Descriptor size is signature 4 + CRC 4 + two 4-byte sizes = 16, or 4 + 4 + 8 + 8 = 24
        // with two 8-byte sizes; it is zero when the descriptor flag is clear.
        return ( this.HasDescriptorHeader )
          ? ( this.HasZip64ExtraHeader ? 24 : 16 )
          : 0;
      }
    }

    /// <summary>
    /// Another name for FileName; after reading, it holds the FixFilename form with a leading
    /// separator.
    /// </summary>
    public override string FullName
    {
      get
      {
        return this.FileName;
      }
      set
      {
        this.FileName = value;
      }
    }

    public override bool RequiresUpdateOnMove
    {
      get
      {
        return true;
      }
    }

    /// <summary>
    /// Parses a central header from a ZipReadStream and points Location.Offset at the entry's local
    /// header, so the storage layer can find the data.
    /// </summary>
    public override long ReadHeader( Stream source )
    {
      // Any other stream type, including a plain Stream, is rejected with ArgumentException.
      ZipReadStream zrsource = source as ZipReadStream;
      if( zrsource == null )
        throw new ArgumentException( "source must be of type ZipRefreshStream" );

      BinaryReader reader = zrsource.BinaryReader;

      // Read the central header.
      this.ReadCentralHeader( reader );

      // Update the item location.
      this.Location.Offset = m_localHeaderOffset;

      long headerSize = 4;
      this.State = StorageItemState.UpToDate;

      return headerSize;
    }

    public override uint DiskNumber()
    {
      return m_diskNumberStart;
    }

    /// <summary>
    /// Reports the compressed size as the length of the data that follows the header; nothing is
    /// read from source.
    /// </summary>
    public override long SkipData( Stream source )
    {
      return this.CompressedSize;
    }

    public override long WriteHeader( Stream dest )
    {
      // Store the real disk and offset where we're writing from.
      this.LocalHeaderDisk = this.Location.DiskNumber;
      // Captured before writing so that a central header built later from this item records where
      // this local header starts.
      this.LocalHeaderOffset = this.Location.Offset;

      // Write the local header.
      int headerSize;
      this.WriteLocalHeader( dest, out headerSize );

      long footerSize = this.CurrentFooterSize;

      // Without a descriptor the item is complete once the local header is written; otherwise
      // WriteFooter sets UpToDate after the descriptor.
      if( footerSize == 0 )
        this.State = StorageItemState.UpToDate;

      // Tells the storage layer how many bytes follow this item's data.
      this.Location.FooterSize = footerSize;

      return headerSize;

    }

    public override long WriteFooter( Stream dest )
    {
      int footerSize = 0;

      // When the flag is clear nothing is written, 0 is returned and State stays as WriteHeader
      // left it.
      if( this.HasDescriptorHeader )
      {
        // Write the descriptor header.
        this.WriteDescriptorHeader( dest, out footerSize );
        this.State = StorageItemState.UpToDate;
      }

      return footerSize;
    }
    #region Copying mechanisms
    public ItemHeader Clone()
    {
      // MemberwiseClone copies fields only, so the clone shares the ExtraHeaders list and its
      // header instances with this item; changes to them show in both.
      ItemHeader clone = (ItemHeader)this.MemberwiseClone();

      // Return the shallow copy.
      return clone;
    }
    #endregion

    #region Property Versionxx
    public ZipVersionField VersionMadeBy
    {
      get
      {
        return m_versionMadeBy;
      }
      set
      {
        m_versionMadeBy = value;
      }
    }
    public ZipVersionField VersionNeeded
    {
      get
      {
        return m_versionNeeded;
      }
      set
      {
        m_versionNeeded = value;
      }
    }

    #endregion

    #region Property GeneralBitFlags

    /// <summary>
    /// Raw 16-bit flag word; WriteLocalHeader overwrites its compression-level bits from
    /// CompressionLevel before each write.
    /// </summary>
    public ZipGeneralBitFlags GeneralBitFlags
    {
      get
      {
        return m_generalBitFlags;
      }
      set
      {
        m_generalBitFlags = value;
      }
    }

    #endregion

    #region Property CompressionMethod

    public ZipCompressionMethod CompressionMethod
    {
      get
      {
        return m_compressionMethod;
      }
      set
      {
        m_compressionMethod = value;
      }
    }

    #endregion CompressionMethod

    #region Property CompressionLevel

    /// <summary>
    /// Set by the readers from the method and flag bits; only WriteLocalHeader turns it back into
    /// flag bits.
    /// </summary>
    public CompressionLevel CompressionLevel
    {
      get
      {
        return m_compressionLevel;
      }
      set
      {
        m_compressionLevel = value;
      }
    }

    #endregion

    #region Property Crc32

    public uint Crc32
    {
      get
      {
        return m_crc32;
      }
      set
      {
        m_crc32 = value;
      }
    }

    #endregion

    #region Property CompressedSize

    /// <summary>
    /// Held as long; the 32-bit header fields receive SafeUInt32 of it, and the descriptor may
    /// carry the full 64-bit value.
    /// </summary>
    public long CompressedSize
    {
      get
      {
        return m_compressedSize;
      }
      set
      {
        m_compressedSize = value;
      }
    }

    #endregion

    #region Property UncompressedSize

    public long UncompressedSize
    {
      get
      {
        return m_uncompressedSize;
      }
      set
      {
        m_uncompressedSize = value;
      }
    }

    #endregion UncompressedSize

    #region Property InternalFileAttribs

    public ZipInternalFlags InternalFileAttribs
    {
      get
      {
        return m_internalFileAttribs;
      }
      set
      {
        m_internalFileAttribs = value;
      }
    }

    #endregion

    #region Property ExternalFileAttribs

    public ZipDOSAttributes ExternalFileAttribs
    {
      get
      {
        return m_externalFileAttribs;
      }
      set
      {
        m_externalFileAttribs = value;
      }
    }

    #endregion

    // DateTime fields

    #region Property LastModifiedDateTime

    public DateTime LastModifiedDateTime
    {
      get
      {
        return m_lastModifiedDateTime;
      }
      set
      {
        // Assignments are dropped without error while CanChangeDates is false; the same gate
        // guards LastAccessedDateTime and CreationDateTime.
        if( this.CanChangeDates )
        {
          m_lastModifiedDateTime = value;
        }
      }
    }

    #endregion

    #region Property LastAccessedDateTime

    public DateTime LastAccessedDateTime
    {
      get
      {
        return m_lastAccessedDateTime;
      }
      set
      {
        if( this.CanChangeDates )
        {
          m_lastAccessedDateTime = value;

        }
      }
    }

    #endregion

    #region Property CreationDateTime

    public DateTime CreationDateTime
    {
      get
      {
        return m_creationDateTime;
      }
      set
      {
        if( this.CanChangeDates )
          m_creationDateTime = value;
      }
    }

    #endregion CreationDateTime

    #region Property CanChangeDates

    public bool CanChangeDates
    {
      get
      {
        return m_canChangeDates;
      }
      set
      {
        m_canChangeDates = value;
      }
    }
    #endregion

    // Streaming
    public bool Streaming
    {
      get
      {
        return m_streaming;
      }
      set
      {
        m_streaming = value;
      }
    }

    #region Property Zip64 Related

    public bool HasZip64ExtraHeader
    {
      get
      {
        return m_zip64;
      }
      set
      {
        m_zip64 = value;
      }
    }
    #endregion HasZip64ExtraHeader

    #region Property LocalHeaderDisk

    /// <summary>
    /// Same field as DiskNumber(); the central header stores it clamped to 16 bits by SafeUInt16.
    /// </summary>
    public uint LocalHeaderDisk
    {
      get
      {
        return m_diskNumberStart;
      }
      set
      {
        m_diskNumberStart = value;
      }
    }

    #endregion DiskNumberStart

    #region Property LocalHeaderOffset

    public long LocalHeaderOffset
    {
      get
      {
        return m_localHeaderOffset;
      }
      set
      {
        m_localHeaderOffset = value;
      }
    }

    #endregion LocalHeaderOffset

    #region Property FileName

    /// <summary>
    /// Stored as given. The readers store the FixFilename form, and both header writers pass it
    /// through UnfixFilename, which strips one leading separator.
    /// </summary>
    public string FileName
    {
      get
      {
        return m_fileName;
      }
      set
      {
        m_fileName = value;
      }
    }

    #endregion

    #region Property ExtraHeaders

    /// <summary>
    /// Read-only reference; callers change headers through the list itself.
    /// </summary>
    public ExtraHeaderList ExtraHeaders
    {
      get
      {
        return m_extraHeaders;
      }
    }

    #endregion

    #region Property FileComment

    public string FileComment
    {
      get
      {
        return m_fileComment;
      }
      set
      {
        m_fileComment = value;
      }
    }

    #endregion

    #region Encrypted

    /// <summary>
    /// Encrypted, HasDescriptorHeader and LanguageEncoding each set or clear one bit of
    /// m_generalBitFlags and leave the other bits untouched.
    /// </summary>
    public bool Encrypted
    {
      get
      {
        return ( ( m_generalBitFlags & ZipGeneralBitFlags.Encrypted ) != 0 );
      }
      set
      {
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.Encrypted;
        else
          m_generalBitFlags &= ~ZipGeneralBitFlags.Encrypted;
      }
    }
    #endregion Encrypted

    #region HasDescriptorHeader

    public bool HasDescriptorHeader
    {
      get
      {
        return ( ( m_generalBitFlags & ZipGeneralBitFlags.DescriptorHeader ) != 0 );
      }
      set
      {
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.DescriptorHeader;
        else
          m_generalBitFlags &= ~ZipGeneralBitFlags.DescriptorHeader;
      }
    }
    #endregion HasDescriptorHeader

    #region Property LanguageEncoding
    public bool LanguageEncoding
    {
      get
      {
        return ( ( m_generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) != 0 );
      }
      set
      {
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.LanguageEncoding;
        else
          m_generalBitFlags &= ~ZipGeneralBitFlags.LanguageEncoding;
      }
    }
    #endregion LanguageEncoding

    #region Property IsTextFile
    public bool IsTextFile
    {
      get
      {
        return ( ( m_internalFileAttribs & ZipInternalFlags.FileIsText ) != 0 );
      }
      set
      {
        if( value )
          m_internalFileAttribs |= ZipInternalFlags.FileIsText;
        else
          m_internalFileAttribs &= ~ZipInternalFlags.FileIsText;
      }
    }
    #endregion IsTextFile

    #region IsFolder
    /// <summary>
    /// Tests only the Directory bit of the external attributes; the readers only ever set it, from
    /// a trailing separator.
    /// </summary>
    public bool IsFolder
    {
      get
      {
        return ( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 );
      }
      set
      {
        if( value )
          m_externalFileAttribs |= ZipDOSAttributes.Directory;
        else
          m_externalFileAttribs &= ~ZipDOSAttributes.Directory;
      }
    }

    #endregion IsFolder

    #region FileAttributes
    public FileAttributes FileAttributes
    {
      get
      {
        // Maps six DOS bits to their FileAttributes counterparts; any other bits in the external
        // attributes are ignored.
        FileAttributes attrs = (FileAttributes)0;
        if( ( m_externalFileAttribs & ZipDOSAttributes.ReadOnly ) != 0 )
          attrs |= FileAttributes.ReadOnly;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Hidden ) != 0 )
          attrs |= FileAttributes.Hidden;
        if( ( m_externalFileAttribs & ZipDOSAttributes.System ) != 0 )
          attrs |= FileAttributes.System;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Directory ) != 0 )
          attrs |= FileAttributes.Directory;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Archive ) != 0 )
          attrs |= FileAttributes.Archive;
        if( ( m_externalFileAttribs & ZipDOSAttributes.Compressed ) != 0 )
          attrs |= FileAttributes.Compressed;

        // If no mapped bit is set the result is Normal, so a value with only high-word bits reads
        // back as FileAttributes.Normal.
        if( attrs == (FileAttributes)0 )
          attrs = FileAttributes.Normal;

        return attrs;
      }
      set
      {
        // Starts from ZipDOSAttributes.Normal and adds the DOS bit for each of the six mapped
        // FileAttributes flags present in value.
        ZipDOSAttributes attrValue = ZipDOSAttributes.Normal;
        if( ( value & FileAttributes.ReadOnly ) != 0 )
          attrValue |= ZipDOSAttributes.ReadOnly;
        if( ( value & FileAttributes.Hidden ) != 0 )
          attrValue |= ZipDOSAttributes.Hidden;
        if( ( value & FileAttributes.System ) != 0 )
          attrValue |= ZipDOSAttributes.System;
        if( ( value & FileAttributes.Directory ) != 0 )
          attrValue |= ZipDOSAttributes.Directory;
        if( ( value & FileAttributes.Archive ) != 0 )
          attrValue |= ZipDOSAttributes.Archive;
        if( ( value & FileAttributes.Compressed ) != 0 )
          attrValue |= ZipDOSAttributes.Compressed;

        // Keeps the high 16 bits and replaces the low 16; for example, 0x12340021 keeps 0x1234 in
        // its high word, while the low word becomes the bits mapped from value.
        m_externalFileAttribs &= (ZipDOSAttributes)0xFFFF0000;
        m_externalFileAttribs |= attrValue;
      }
    }

    #endregion FileAttributes

    #region EncryptionKey
    public ushort EncryptionKey
    {
      get
      {
        ushort fd, ft;
        // The DOS time word of LastModifiedDateTime, recomputed on each read; unlike
        // OriginalEncryptionKey, it ignores the time word read from the header.
        Dates.ToDosDateTime( m_lastModifiedDateTime, out fd, out ft );

        return ft;
      }
    }
    #endregion

    #region OriginalEncryptionKey
    public ushort OriginalEncryptionKey
    {
      get
      {
        // Zero counts as not set, so the value is computed lazily from LastModifiedDateTime and
        // cached. A conversion failure leaves it zero, and the next read tries again.
        if( m_originalLastModFileTime == 0 )
        {
          try
          {
            ushort fd, ft;
            Dates.ToDosDateTime( this.LastModifiedDateTime, out fd, out ft );

            m_originalLastModFileTime = ft;
          }
          catch( Exception )
          {
          }
        }

        return m_originalLastModFileTime;
      }
      set
      {
        m_originalLastModFileTime = value;
      }
    }
    #endregion

    #region EncryptionMethod

    /// <summary>
    /// With Encrypted set, Compatible makes both header writers substitute
    /// m_originalLastModFileTime for the time word, and WinZipAes changes the method field.
    /// </summary>
    public EncryptionMethod EncryptionMethod
    {
      get
      {
        return m_encryptionMethod;
      }
      set
      {
        m_encryptionMethod = value;
      }
    }
    #endregion EncryptionMethod

    #region EncryptionStrength

    public int EncryptionStrength
    {
      get
      {
        return m_encryptionStrength;
      }
      set
      {
        m_encryptionStrength = value;
      }
    }
    #endregion EncryptionStrength

    #region EncryptionVendorVersion

    public short EncryptionVendorVersion
    {
      get
      {
        return m_encryptionVendorVersion;
      }
      set
      {
        m_encryptionVendorVersion = value;
      }
    }
    #endregion EncryptionVendorVersion

    #region Property UnicodeOnNonASCIIOnly
    public bool UnicodeOnNonASCIIOnly
    {
      get
      {
        return m_unicodeOnNonASCIIOnly;
      }
      set
      {
        m_unicodeOnNonASCIIOnly = value;
      }
    }
    #endregion Property UnicodeOnNonASCIIOnly

    #region Property UsesLZMAEndOfStream
    public bool UsesLZMAEndOfStreamMarker
    {
      get
      {
        return( ( m_generalBitFlags & ZipGeneralBitFlags.LZMAEOSMarker ) != 0 ); 
      }
      set
      {
        // Reset the compression level bits regardless of what follows.
        m_generalBitFlags &= ~ZipGeneralBitFlags.MaxCompLevel;

        // Either value clears all MaxCompLevel bits, so a previously stored level is lost; true
        // then sets only LZMAEOSMarker.
        if( value )
          m_generalBitFlags |= ZipGeneralBitFlags.LZMAEOSMarker;
      }
    }
    #endregion Property UsesLZMAEndOfStream

    // Easy way to make a filename conformant.
    public static string FixFilename( string filename )
    {
      // Switch to what the OS likes.
      filename = filename.Replace( '/', Path.DirectorySeparatorChar );

      // On all platforms, external paths must be relative anyhow.
      if( filename.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
        return Path.DirectorySeparatorChar + "." + filename;

      // Every result starts with a separator. With a backslash separator, "a/b.txt" becomes
      // "\a\b.txt", while "/abs" becomes "\abs" and then "\.\abs", so an absolute name stays
      // relative.
      return Path.DirectorySeparatorChar + filename;
    }

    // Revert a fixed filename.
    public static string UnfixFilename( string filename )
    {
      // Switch back the separator.
      if( filename.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
        return filename.Substring( 1 ).Replace(
          Path.DirectorySeparatorChar, '/' );

      // Reverses FixFilename for a single leading separator: "\a\b.txt" gives "a/b.txt" and
      // "\.\abs" gives "./abs". Names without that prefix only have their separators switched.
      return filename.Replace( Path.DirectorySeparatorChar, '/' );
    }

    /// <summary>
    /// Saturates at 0xFFFFFFFF, the ZIP value signalling that the real size or offset does not fit
    /// the 32-bit field; for example, 5,000,000,000 is written as 0xFFFFFFFF.
    /// </summary>
    public static uint SafeUInt32( long value )
    {
      return ( value > 0xFFFFFFFF ) ? 0xFFFFFFFF : (uint)value;
    }
    public static uint SafeUInt32( ulong value )
    {
      return ( value > 0xFFFFFFFF ) ? 0xFFFFFFFF : (uint)value;
    }
    /// <summary>
    /// The 16-bit variants saturate at 0xFFFF in the same way; a disk number of 70000 is written as
    /// 0xFFFF.
    /// </summary>
    public static ushort SafeUInt16( long value )
    {
      return ( value > 0xFFFF ) ? (ushort)0xFFFF : (ushort)value;
    }
    public static ushort SafeUInt16( ulong value )
    {
      return ( value > 0xFFFF ) ? (ushort)0xFFFF : (ushort)value;
    }
    public static ushort SafeUInt16( uint value )
    {
      return ( value > 0xFFFF ) ? (ushort)0xFFFF : (ushort)value;
    }
    /// <summary>
    /// Derives the level from the method and flag bits. Stored gives None; Deflated with
    /// NormalCompLevel gives Normal; Deflated with LowCompLevel gives Lowest; any other method
    /// gives Normal.
    /// </summary>
    public static CompressionLevel ToCompressionLevel( ZipCompressionMethod compressionMethod, ZipGeneralBitFlags generalBitFlags )
    {
      CompressionLevel compLevel;

      switch( compressionMethod )
      {
        case ZipCompressionMethod.Stored:
          compLevel = CompressionLevel.None;
          break;
        case ZipCompressionMethod.Deflated:
        case ZipCompressionMethod.Deflated64:
          switch( generalBitFlags & ZipGeneralBitFlags.MaxCompLevel )
          {
            case ZipGeneralBitFlags.LowestCompLevel:
            case ZipGeneralBitFlags.LowCompLevel:
              compLevel = CompressionLevel.Lowest;
              break;
            case ZipGeneralBitFlags.NormalCompLevel:
              compLevel = CompressionLevel.Normal;
              break;
            // Any remaining combination of level bits, HighCompLevel included, reads back as
            // Highest.
            default:
              compLevel = CompressionLevel.Highest;
              break;
          }
          break;
        default:
          compLevel = CompressionLevel.Normal;
          break;
      }

      return compLevel;
    }

    /// <summary>
    /// Counterpart of ToCompressionLevel for Deflated and Deflated64 only; for any other method the
    /// flags are returned unchanged.
    /// </summary>
    public static ZipGeneralBitFlags ToZipGeneralBitFlags( ZipGeneralBitFlags generalBitFlags, CompressionLevel compressionLevel, ZipCompressionMethod compressionMethod )
    {
      if( ( compressionMethod == ZipCompressionMethod.Deflated )
        || ( compressionMethod == ZipCompressionMethod.Deflated64 ) )
      {
        // We are about to overwrite the comp flags.
        generalBitFlags &= ~ZipGeneralBitFlags.MaxCompLevel;

        // Relies on CompressionLevel being ordered. Highest and above gives HighCompLevel; Normal
        // up to Highest gives NormalCompLevel; strictly between Lowest and Normal gives
        // LowCompLevel, which ToCompressionLevel reads back as Lowest; anything else gives
        // LowestCompLevel.
        if( compressionLevel >= CompressionLevel.Highest )
          generalBitFlags |= ZipGeneralBitFlags.HighCompLevel;
        else if( ( compressionLevel < CompressionLevel.Highest )
          && ( compressionLevel >= CompressionLevel.Normal ) )
          generalBitFlags |= ZipGeneralBitFlags.NormalCompLevel;
        else if( ( compressionLevel < CompressionLevel.Normal )
          && ( compressionLevel > CompressionLevel.Lowest ) )
          generalBitFlags |= ZipGeneralBitFlags.LowCompLevel;
        else
          generalBitFlags |= ZipGeneralBitFlags.LowestCompLevel;
      }
      return generalBitFlags;
    }

    #region Reading Central and Local Headers

    /// <summary>
    /// Uses the library-wide set of known extra-header templates.
    /// </summary>
    public long ReadCentralHeader( BinaryReader reader )
    {
      return this.ReadCentralHeader( reader, ZipHandler.AvailableExtraHeaders );
    }

    /// <summary>
    /// Fills this item's fields from a central header and returns its length without the signature.
    /// That length is 42 fixed bytes plus the name, extra field and comment; a 10-byte name, 36
    /// bytes of extras and no comment give 88.
    /// </summary>
    public long ReadCentralHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
    {
      if( reader == null )
        throw new ArgumentNullException( "reader" );

      // 42 is the fixed part of a central header after the 4-byte signature:
      // 2+2+2+2+2+2+4+4+4+2+2+2+2+2+4+4; the name, extra field and comment follow it.
      long size = 42;

      // Version made by
      m_versionMadeBy = (ZipVersionField)reader.ReadUInt16();
      // Version needed to extract
      m_versionNeeded = (ZipVersionField)reader.ReadUInt16();
      // General purpose bit flag
      m_generalBitFlags = (ZipGeneralBitFlags)reader.ReadUInt16();
      // Compression method
      m_compressionMethod = (ZipCompressionMethod)reader.ReadUInt16();
      // Compression level
      m_compressionLevel = ToCompressionLevel( m_compressionMethod, m_generalBitFlags );

      // Last mod file time.
      ushort lastModTime = reader.ReadUInt16();

      // Last mod file date.
      ushort lastModDate = reader.ReadUInt16();

      // An invalid DOS date is ignored and leaves LastModifiedDateTime as it was; the setter also
      // honours CanChangeDates.
      try
      {
        this.LastModifiedDateTime = Dates.FromDosDateTime( lastModDate, lastModTime );
      }
      catch
      {
      }

      // CRC-32
      m_crc32 = reader.ReadUInt32();
      // Compressed size
      m_compressedSize = reader.ReadUInt32();
      // Uncompressed size
      m_uncompressedSize = reader.ReadUInt32();
      // Filename length
      ushort nameLength = reader.ReadUInt16();
      // Extra field length
      ushort extraFieldLength = reader.ReadUInt16();
      // File comment length
      ushort commentLength = reader.ReadUInt16();
      // The ushort lengths are added as ints, so the total cannot wrap; it is at most 42 + 3 ×
      // 65535.
      size += ( nameLength + extraFieldLength + commentLength );

      // Disk number start
      m_diskNumberStart = reader.ReadUInt16();
      // Internal file attributes
      m_internalFileAttribs = (ZipInternalFlags)reader.ReadUInt16();
      // External file attributes
      m_externalFileAttribs = (ZipDOSAttributes)reader.ReadUInt32();
      // Relative offset of local header
      m_localHeaderOffset = reader.ReadUInt32();

      // Local variables.
      ItemHeader.TransientData textData = new ItemHeader.TransientData();

      // Encoding
      Encoding textEncoding = this.GetEffectiveTextEncoding( true );

      // File name (create the filename with UTF8 or OEM, depending on the Language Encoding Flag (bit 11)
      if( nameLength == 0 )
      {
        m_fileName = string.Empty;
      }
      else
      {
        // Read the bytes of the name.
        byte[] fileName = reader.ReadBytes( nameLength );
        // Kept in textData so that extra headers parsed later receive the undecoded name bytes.
        textData.RawFileName = fileName;

        // ReadBytes returns fewer bytes at end of stream instead of throwing, so a short array
        // means a truncated archive.
        if( fileName.Length != nameLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );

        // Convert the filename.
        string convertedFilename = textEncoding.GetString( fileName, 0, fileName.Length )
          .Replace( '/', Path.DirectorySeparatorChar );

        // Fix the filename depending on the platform.
        convertedFilename = ItemHeader.FixFilename( convertedFilename );

        // By default, check if the name is that of a folder
        if( convertedFilename.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
          this.IsFolder = true;

        // Stored in FixFilename form; on Windows "dir/f.txt" becomes "\dir\f.txt", and
        // UnfixFilename reverses this when writing.
        m_fileName = convertedFilename;
      }

      // Extra field
      m_fileComment = string.Empty;

      // Clears headers from earlier reads or constructor defaults, since central-mode parsing adds
      // instances without looking for existing ones. The comment was reset just above, so a
      // non-empty comment after parsing can only come from an extra header.
      this.ExtraHeaders.Clear();
      if( extraFieldLength > 0 )
      {
        byte[] extraField = reader.ReadBytes( extraFieldLength );
        if( extraField.Length != extraFieldLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );

        // In central mode, instances from known non-Volatile templates and unknown tags are added
        // to ExtraHeaders; parsing may also fill m_fileComment and textData.FileCommentCrc32.
        this.ReadExtraHeaders( availableExtraHeaders, extraField, true, textData );
      }

      // File comment
      if( commentLength != 0 )
      {
        byte[] comment = reader.ReadBytes( commentLength );
        textData.RawFileComment = comment;

        if( comment.Length != commentLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a central header from a zip file." );

        // The raw comment, decoded like the name, is used when no extra header supplied one.
        if( string.IsNullOrEmpty( m_fileComment ) )
        {
          m_fileComment = textEncoding.GetString( comment, 0, comment.Length );
        }
        else
        {
          // A Unicode comment has been read from an extra header, however,
          // the supplied checksum could fail. Fall back to the raw comment then.
          if( textData.FileCommentCrc32 != 0 )
          {
            // The CRC32 can be zero if it wasn't required. In this case,
            // this is just a copy of regular comment.
            uint actualCrc32 = unchecked( (uint)Crc32Stream.CalculateCrc32(
              textData.RawFileComment, 0, textData.RawFileComment.Length, 0 ) );

            // A nonzero CRC that does not match the raw comment bytes replaces the extra header's
            // comment with the raw one; a zero CRC keeps the extra header's comment.
            if( actualCrc32 != textData.FileCommentCrc32 )
              m_fileComment = textEncoding.GetString( comment, 0, comment.Length );
          }
        }
      }

      // Restore the original last mod date which was converted to this.LastModifiedDateTime.
      m_originalLastModFileTime = lastModTime;

      return size;
    }

    /// <summary>
    /// Writes the central header through the first IZipStream in the stream stack and returns the
    /// stream position after writing minus the record length, the position where the record began.
    /// </summary>
    public long WriteCentralHeader( Stream stream, out int size )
    {
      IZipStream izs = StreamExtensions.Find<IZipStream>( stream );
      if( izs == null )
        throw new ArgumentException( "stream must contain a IZipStream somewhere in the stack" );

      // Recreate the central header
      byte[] header = this.WriteCentralHeader( ZipHandler.AvailableExtraHeaders );
      size = header.Length;

      // Write central header
      izs.WriteNoBreak( stream, header, 0, size );

      return stream.Position - size;
    }

    /// <summary>
    /// Builds the whole central record in memory; unlike WriteLocalHeader, this method assigns none
    /// of the item's fields.
    /// </summary>
    public byte[] WriteCentralHeader( ExtraHeaderList availableExtraHeaders )
    {
      // Local variables.
      ItemHeader.TransientData textData = new ItemHeader.TransientData();

      // Convert the filename
      string m_convertedFilename = ItemHeader.UnfixFilename( this.FileName );

      // Break the Unicode strings into local char buffers.
      textData.FileNameArray = m_convertedFilename.ToCharArray();
      // The name and comment chars go into textData so extra headers can encode their own copies
      // from the same text.
      textData.FileCommentArray = this.FileComment.ToCharArray();

      // Determine whether it contains at least one non-ASCII byte.
      if( this.UnicodeOnNonASCIIOnly )
      {
        // With UnicodeOnNonASCIIOnly on and the language flag set, "café" forces UTF-8 and "cafe"
        // stays OEM. Name and comment share one encoding, so a non-ASCII comment also moves the
        // name to UTF-8.
        if( Array.Exists( textData.FileNameArray, delegate( char c ) { return ( c >= 0x0080 ); } ) )
        {
          textData.FileNameContainsNonASCII = true;
        }

        if( Array.Exists( textData.FileCommentArray, delegate( char c ) { return ( c >= 0x0080 ); } ) )
        {
          textData.FileCommentContainsNonASCII = true;
        }
      }

      // Get the proper encoding
      Encoding textEncoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII() );

      // Convert the filename into a byte array
      byte[] fileName = textEncoding.GetBytes( textData.FileNameArray );
      textData.RawFileName = fileName;

      // Convert the comment into a byte array
      byte[] comment = textEncoding.GetBytes( textData.FileCommentArray );
      // Extra headers are serialized after the raw bytes exist and before the fixed part, because
      // the fixed part needs the extra field's length.
      textData.RawFileComment = comment;

      // Convert the extra fields into a byte array
      byte[] extraField = this.WriteExtraHeaders( availableExtraHeaders, true, textData );

      // Clear out the transient data object.
      textData = null;

      MemoryStream ms = new MemoryStream();
      using( BinaryWriter writer = new BinaryWriter( ms ) )
      {

        // Write signature // max 4
        writer.Write( ItemHeader.CentralSignature );
        // Write version made by // max 2
        writer.Write( (ushort)m_versionMadeBy );
        // Write version needed // max 2
        writer.Write( (ushort)m_versionNeeded );
        // Write general bit flag // max 2
        writer.Write( (ushort)m_generalBitFlags );

        // Write the compression method
        if( this.Encrypted && ( this.EncryptionMethod == EncryptionMethod.WinZipAes ) )
          writer.Write( (ushort)99 ); // 99 indicates the compression method was encrypted with WinZip AES
        else
          writer.Write( (ushort)m_compressionMethod ); // max 2

        // Write the file (and folder) timestamp
        ushort fd;
        ushort ft;
        Dates.ToDosDateTime( m_lastModifiedDateTime, out fd, out ft );

        // If the item has been encrypted with the traditional Zip method,
        // the timestamp bytes were used for the encryption and need to be
        // put back to their original values before writing the item header
        if( this.Encrypted && ( this.EncryptionMethod == EncryptionMethod.Compatible ) )
        {
          // The stored original time replaces the computed one only when nonzero; otherwise the
          // time derived from LastModifiedDateTime is written.
          if( m_originalLastModFileTime != 0 )
            ft = m_originalLastModFileTime;
        }

        // The time word comes before the date word, the same order ReadCentralHeader reads them
        // in.
        writer.Write( ft );  // max 2
        writer.Write( fd ); // max 2

        // Write CRC32 // max 4
        writer.Write( m_crc32 );

        // Write compressed size            // max 4
        writer.Write( ItemHeader.SafeUInt32( m_compressedSize ) );

        // Write uncompressed size          // max 4
        writer.Write( ItemHeader.SafeUInt32( m_uncompressedSize ) );

        // Write file name length in bytes  // max 2
        writer.Write( checked( (ushort)fileName.Length ) );

        // Write extra field length in bytes    // max 2
        writer.Write( checked( (ushort)extraField.Length ) );

        // Write file comment length in bytes   // max 2
        writer.Write( checked( (ushort)comment.Length ) );

        // Write disk number start              // max 2
        writer.Write( ItemHeader.SafeUInt16( this.LocalHeaderDisk ) );

        // Write internal file attributes       // max 2
        writer.Write( (ushort)m_internalFileAttribs );

        // Write external file attributes       // max 4
        writer.Write( (uint)m_externalFileAttribs );

        // Write relative offset of local header        // max 4
        writer.Write( ItemHeader.SafeUInt32( this.LocalHeaderOffset ) );

        // Write file name
        if( fileName.Length > 0 )
          writer.Write( fileName );

        // Write extra field
        if( extraField.Length > 0 )
          writer.Write( extraField );

        // Write file comment                               //      <-- Max variable
        if( comment.Length > 0 )
          writer.Write( comment );
      }

      // The field order matches ReadCentralHeader. A name, extra field or comment longer than
      // 65535 bytes makes the checked casts throw OverflowException instead of writing a truncated
      // length.
      return ms.ToArray();
    }

    /// <summary>
    /// These overloads default to ZipHandler.AvailableExtraHeaders and discard headerSize when the
    /// caller does not ask for it.
    /// </summary>
    public bool ReadLocalHeader( BinaryReader reader )
    {
      int headerSize;
      bool identical = ReadLocalHeader( reader, ZipHandler.AvailableExtraHeaders, out headerSize );
      return identical;
    }

    public bool ReadLocalHeader( BinaryReader reader, out int headerSize )
    {
      bool identical = ReadLocalHeader( reader, ZipHandler.AvailableExtraHeaders, out headerSize );
      return identical;
    }

    public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders )
    {
      int headerSize;
      return ReadLocalHeader( reader, availableExtraHeaders, out headerSize );
    }

    /// <summary>
    /// Reads a local header. In streaming mode its values become this item's; otherwise they are
    /// checked against the central header's values, and false means the two disagree. headerSize
    /// excludes the signature.
    /// </summary>
    public bool ReadLocalHeader( BinaryReader reader, ExtraHeaderList availableExtraHeaders, out int headerSize )
    {
      if( reader == null )
        throw new ArgumentNullException( "reader" );

      bool streaming = this.Streaming;
      // 26 = 2+2+2+2+2+4+4+4+2+2, the fixed fields after the signature.
      headerSize = 26;

      // Version needed to extract
      ZipVersionField versionNeeded = (ZipVersionField)reader.ReadUInt16();
      // General purpose bit flag
      ZipGeneralBitFlags generalBitFlags = (ZipGeneralBitFlags)reader.ReadUInt16();
      // Compression method
      ZipCompressionMethod compressionMethod = (ZipCompressionMethod)reader.ReadUInt16();
      // Last mod file time.
      ushort lastModTime = reader.ReadUInt16();
      // Last mod file date.
      ushort lastModDate = reader.ReadUInt16();

      // Stays MinValue when the DOS date cannot be converted.
      DateTime lastModifiedDateTime = DateTime.MinValue;
      try
      {
        lastModifiedDateTime = Dates.FromDosDateTime( lastModDate, lastModTime );
      }
      catch
      {
      }
      // CRC-32
      uint crc32 = reader.ReadUInt32();
      // Compressed size
      long compressedSize = reader.ReadUInt32();
      // Uncompressed size
      long uncompressedSize = reader.ReadUInt32();
      // Filename length
      ushort nameLength = reader.ReadUInt16();
      // Extra field length
      ushort extraFieldLength = reader.ReadUInt16();

      headerSize += ( nameLength + extraFieldLength);

      // Outside streaming, these locals are used only by the comparison below, and this item keeps
      // its central-header values.
      if( streaming )
      {
        this.VersionNeeded = versionNeeded;
        this.GeneralBitFlags = generalBitFlags;
        this.CompressionMethod = compressionMethod;
        this.CompressionLevel = ToCompressionLevel( compressionMethod,
          generalBitFlags );
        this.LastModifiedDateTime = lastModifiedDateTime;
        this.Crc32 = crc32;
        this.CompressedSize = compressedSize;
        this.UncompressedSize = uncompressedSize;
      }

      // Local variables.
      ItemHeader.TransientData textData = new ItemHeader.TransientData();
      // Outside streaming, the name bytes are decoded but not stored, so the central header's name
      // stays.
      if( nameLength > 0 )
      {
        // Filename
        byte[] fileName = reader.ReadBytes( nameLength );

        if( fileName.Length != nameLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );

        textData.RawFileName = fileName;

        // Encoding
        Encoding textEncoding = this.GetEffectiveTextEncoding( true );

        // Convert the filename.
        string convertedFileName = textEncoding.GetString( fileName, 0, fileName.Length )
          .Replace( '/', Path.DirectorySeparatorChar );

        if( streaming )
        {
          // Fix the filename depending on the platform.
          convertedFileName = ItemHeader.FixFilename( convertedFileName );

          // By default, check if the name is that of a folder
          if( convertedFileName.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
            this.IsFolder = true;

          this.FileName = convertedFileName;
        }
      }

      // Local-mode parsing reuses an existing instance with the same tag from ExtraHeaders and
      // reads into it, so local extras update the central ones instead of duplicating them.
      if( extraFieldLength > 0 )
      {
        // Extra field
        byte[] extraField = reader.ReadBytes( extraFieldLength );

        if( extraField.Length != extraFieldLength )
          throw new EndOfStreamException( "Unexpected end of stream while reading a local header from a zip file." );

        this.ReadExtraHeaders( availableExtraHeaders, extraField, false, textData );
      }

      // Is it different from what's in the central directory?
      if( !streaming )
      {
        // Compares only bits 0 to 12 of the flags; on a mismatch, the local flags replace this
        // item's before false is returned.
        if( ( generalBitFlags & (ZipGeneralBitFlags)0x01FFF ) !=
          ( this.GeneralBitFlags & (ZipGeneralBitFlags)0x01FFF ) )
        {
          this.GeneralBitFlags = generalBitFlags;
          return false;
        }

        // An Unknown compression method in the local header does not count as a mismatch.
        if( versionNeeded != this.VersionNeeded
          || ( ( compressionMethod != ZipCompressionMethod.Unknown )
          && ( compressionMethod != this.CompressionMethod ) ) )
          return false;

        // Check the information that differs depending on descriptor.
        if( !this.HasDescriptorHeader )
        {
          // With a descriptor, CRC and sizes are compared in ReadDescriptorHeader instead; a
          // 0xFFFFFFFF size is the Zip64 placeholder and skips the comparison.
          if( ( crc32 != this.Crc32 )
            || ( ( compressedSize != 0xFFFFFFFF )
            && ( compressedSize != this.CompressedSize ) )
            || ( ( uncompressedSize != 0xFFFFFFFF )
            && ( uncompressedSize != this.UncompressedSize ) ) )
            return false;
        }
      }

      // In streaming mode nothing is compared, so the result is true whenever no exception occurs.
      return true;
    }

    /// <summary>
    /// Same pattern as the central writer: finds the IZipStream, writes the bytes, and returns
    /// where the record began.
    /// </summary>
    public long WriteLocalHeader( Stream stream, out int size )
    {
      IZipStream izs = StreamExtensions.Find<IZipStream>( stream );
      if( izs == null )
        throw new ArgumentException( "stream must contain a IZipStream somewhere in the stack" );

      // Recreate the local header.
      byte[] headerBytes = this.WriteLocalHeader( ZipHandler.AvailableExtraHeaders );
      size = headerBytes.Length;

      // Write local header.
      izs.WriteNoBreak( stream, headerBytes, 0, headerBytes.Length );

      return stream.Position - size;
    }

    /// <summary>
    /// Before serializing, rewrites this item's GeneralBitFlags level bits, VersionNeeded and, for
    /// some methods, VersionMadeBy; this is why CurrentHeaderSize works on a clone.
    /// </summary>
    public byte[] WriteLocalHeader( ExtraHeaderList availableExtraHeaders )
    {
      bool streaming = this.Streaming;

      // Local variables.
      ItemHeader.TransientData textData = new ItemHeader.TransientData();

      // Convert the filename
      // Note : We don't want to write the backslash at the beginning of the file name
      string m_convertedFilename = ItemHeader.UnfixFilename( this.FileName );

      // Break the Unicode strings into local char buffers.
      textData.FileNameArray = m_convertedFilename.ToCharArray();

      // Determine whether it contains at least one non-ASCII byte.
      if( this.UnicodeOnNonASCIIOnly )
      {
        // Only the name is checked because the local header carries no comment, so this encoding
        // can differ from the central header's when only the comment is non-ASCII.
        if( Array.Exists( textData.FileNameArray, delegate( char c ) { return ( c >= 0x0080 ); } ) )
        {
          textData.FileNameContainsNonASCII = true;
        }
      }

      // Get the proper encoding
      Encoding textEncoding = this.GetEffectiveTextEncoding( textData.ContainsNonASCII() );

      // Convert the filename into a byte array
      byte[] fileName = textEncoding.GetBytes( textData.FileNameArray );
      textData.RawFileName = fileName;

      // Convert the extra fields into a byte array
      byte[] extraField = this.WriteExtraHeaders( availableExtraHeaders, false, textData );

      // Write general bit flag. which should already be set, except the
      // compression level. Do this just before writing the header.
      this.GeneralBitFlags = ToZipGeneralBitFlags( this.GeneralBitFlags,
        this.CompressionLevel, this.CompressionMethod );

      // Figure out what versions need to be set.
      this.VersionNeeded = ZipVersionField.VerRecent;
      // Later checks override earlier ones. Deflate64 with a 5 GB size ends as VerZip64, while
      // BZip2 ends as VerBZip2 even when Zip64 sizes apply.
      if( this.CompressionMethod == ZipCompressionMethod.Deflated64 )
      {
        this.VersionNeeded = ZipVersionField.VerDeflate64;
      }
      // Uses >= so that exactly 0xFFFFFFFF bytes also counts, the same value SafeUInt32 writes as
      // the placeholder.
      if( this.CompressedSize >= 0xFFFFFFFF
        || this.UncompressedSize >= 0xFFFFFFFF
        || streaming )
      {
        this.VersionNeeded = ZipVersionField.VerZip64;
      }

      if( this.CompressionMethod == ZipCompressionMethod.BZip2 )
      {
        this.VersionNeeded = ZipVersionField.VerBZip2;
        this.VersionMadeBy = ZipVersionField.VerBZip2;
      }

      if( this.CompressionMethod == ZipCompressionMethod.BWT )
      {
        this.VersionNeeded = ZipVersionField.VerRecent;
        this.VersionMadeBy = ZipVersionField.VerDeflate64;
      }

      if( this.CompressionMethod == ZipCompressionMethod.LZMA )
      {
        this.VersionNeeded = ZipVersionField.VerLanguageEncoding;
        this.VersionMadeBy = ZipVersionField.VerLanguageEncoding;
      }

      MemoryStream ms = new MemoryStream();
      using( BinaryWriter writer = new BinaryWriter( ms ) )
      {
        // Write local header signature
        writer.Write( ItemHeader.LocalSignature );
        // Write version needed to extract
        writer.Write( (ushort)this.VersionNeeded );
        // Write general purpose bit flag
        writer.Write( (ushort)this.GeneralBitFlags );

        // Write compression method
        if( this.Encrypted && ( this.EncryptionMethod == EncryptionMethod.WinZipAes ) )
          writer.Write( (ushort)99 ); // 99 indicates the compression method was encrypted with WinZip AES
        else
          writer.Write( (ushort)this.CompressionMethod );

        // Write a zero date and time when no modification date is set.
        ushort fd = 0;
        ushort ft = 0;

        // MinValue, the constructor default, writes zero time and date words instead of
        // converting.
        if( this.LastModifiedDateTime != DateTime.MinValue )
        {
          Dates.ToDosDateTime( this.LastModifiedDateTime, out fd, out ft );

          // If the item has been encrypted with the traditional Zip method,
          // the timestamp bytes were used for the encryption and need to be
          // put back to their original values before writing the item header
          if( this.Encrypted && ( this.EncryptionMethod == EncryptionMethod.Compatible ) )
          {
            // Same rule as in the central header, so both records carry the same time word for
            // traditional encryption.
            if(m_originalLastModFileTime != 0)
              ft = m_originalLastModFileTime;
          }
        }

        writer.Write( ft );  // max 2
        writer.Write( fd ); // max 2

        // Write CRC-32
        writer.Write( this.Crc32 );

        // Write compressed size.
        writer.Write( ItemHeader.SafeUInt32( this.CompressedSize ) );

        // Write uncompressed size
        writer.Write( ItemHeader.SafeUInt32( this.UncompressedSize ) );

        // Write file name length
        writer.Write( checked( (ushort)fileName.Length ) ); // max 2

        // Write extra field length
        writer.Write( checked( (ushort)extraField.Length ) ); // max 2

        // Write the filename             // max 65535
        if( fileName.Length > 0 )
        {
          writer.Write( fileName );
        }

        // Write the extra field          // max 65535
        if( extraField.Length > 0 )
          writer.Write( extraField );
      }

      // The field order matches ReadLocalHeader; the checked length casts throw OverflowException
      // above 65535 bytes.
      return ms.ToArray();
    }

    /// <summary>
    /// Reads the CRC and sizes and overwrites this item's values when any of them differ.
    /// </summary>
    public bool ReadDescriptorHeader( BinaryReader reader )
    {
      if( reader == null )
        throw new ArgumentNullException( "reader" );

      uint crc32 = reader.ReadUInt32();
      long compressedSize;
      long uncompressedSize;

      // Expects 8-byte sizes when either stored size reaches 0xFFFFFFFF or HasZip64ExtraHeader is
      // set; otherwise it expects 4-byte sizes.
      if( this.CompressedSize >= 0xFFFFFFFF || this.UncompressedSize >= 0xFFFFFFFF || this.HasZip64ExtraHeader )
      {
        // A value above long.MaxValue makes the checked cast throw OverflowException.
        compressedSize = checked( (long)reader.ReadUInt64() );
        uncompressedSize = checked( (long)reader.ReadUInt64() );
      }
      else
      {
        compressedSize = reader.ReadUInt32();
        uncompressedSize = reader.ReadUInt32();
      }

      if( crc32 != this.Crc32
        || compressedSize != this.CompressedSize
        || uncompressedSize != this.UncompressedSize )
      {
        // On a mismatch the descriptor's values replace this item's in every case, but the result
        // is true only while streaming.
        bool identical = ( this.Streaming ) ? true : false;
        this.Crc32 = crc32;
        this.CompressedSize = compressedSize;
        this.UncompressedSize = uncompressedSize;

        return identical;
      }

      // Is the same, no need to do anything.
      return true;
    }

    public long WriteDescriptorHeader( Stream stream, out int size )
    {
      IZipStream izs = StreamExtensions.Find<IZipStream>( stream );
      if( izs == null )
        throw new ArgumentException( "stream must contain a IZipStream somewhere in the stack" );

      // Recreate the descriptor header.
      byte[] header = this.WriteDescriptorHeader();
      size = header.Length;

      // Write the descriptor header.
      izs.WriteNoBreak( stream, header, 0, header.Length );

      return stream.Position - size;
    }

    /// <summary>
    /// Writes signature, CRC and sizes, with 8-byte sizes when a size reaches 0xFFFFFFFF or the
    /// item is streaming. A 1 MB non-streamed entry gives 16 bytes; a streamed one gives 24.
    /// </summary>
    public byte[] WriteDescriptorHeader()
    {
      MemoryStream ms = new MemoryStream();
      using( BinaryWriter writer = new BinaryWriter( ms ) )
      {
        // Write descriptor header signature
        writer.Write( ItemHeader.DescriptorSignature );
        // Write crc32
        writer.Write( this.Crc32 );

        if( this.CompressedSize >= 0xFFFFFFFF || this.UncompressedSize >= 0xFFFFFFFF || this.Streaming )
        {
          // Write zip64 style sizes.
          writer.Write( checked( (ulong)this.CompressedSize ) );
          writer.Write( checked( (ulong)this.UncompressedSize ) );
        }
        else
        {
          // Write standard zip style sizes.
          writer.Write( checked( (uint)this.CompressedSize ) );
          writer.Write( checked( (uint)this.UncompressedSize ) );
        }
      }

      return ms.ToArray();
    }

    /// <summary>
    /// Walks the extra field as consecutive records, each a 2-byte tag, a 2-byte length and that
    /// many data bytes; tag 0x1234 with length 16 advances position by 20.
    /// </summary>
    private void ReadExtraHeaders( ExtraHeaderList availableExtraHeaders, byte[] extraField, bool fromCentralHeader, ItemHeader.TransientData textData )
    {
      if( extraField == null )
        throw new ArgumentNullException( "extraField" );

      int position = 0;
      int endPosition = extraField.Length;

      try
      {
        this.CanChangeDates = true;

        // A tail shorter than 4 bytes, or a record whose length runs past the end, stops parsing
        // silently and keeps the headers already read.
        while( position < endPosition )
        {
          // If can't even hold a full tag
          if( ( endPosition - position ) < 4 )
            break;

          short tag = BitConverter.ToInt16( extraField, position );
          position += 2;

          ushort size = BitConverter.ToUInt16( extraField, position );
          position += 2;

          // Make sure it can hold the full extra header.
          if( ( endPosition - position ) < size )
            break;

          bool volatileHeader = false;

          // Find the extra header in this item if reading local header.
          ExtraHeader extraHeader = null;
          // Central mode always starts from the templates, because the list was just cleared.
          if( !fromCentralHeader )
            extraHeader = this.ExtraHeaders.Find( tag );

          // Create an extra header of the correct instance if it's available.
          if( extraHeader == null )
          {
            extraHeader = availableExtraHeaders.Find( tag );
            if( extraHeader != null )
            {
              extraHeader = extraHeader.CreateInstance( this );
              // volatileHeader is set to the negation of the new instance's Volatile flag; a true
              // value lets the instance be stored below.
              volatileHeader = !extraHeader.Volatile;
            }
          }

          // Otherwise it's an unknown header.
          if( extraHeader == null )
          {
            // Tags with no template become UnknownExtraHeader instances, so they are kept in
            // central mode and passed to Write again by WriteExtraHeaders.
            extraHeader = new UnknownExtraHeader( tag );
            volatileHeader = true;
          }

          try
          {
            extraHeader.Read( this, textData, extraField, position, size,
              fromCentralHeader );
          }
          catch( InvalidZipStructureException )
          {
            // A malformed record ends parsing without error; records parsed before it remain.
            break;
          }

          // Set the position for the next header.
          position += size;

          // Volatile instances are never stored in central mode, because WriteExtraHeaders creates
          // a fresh instance of every volatile template on each write. In streaming mode every
          // parsed header is added; in non-streaming local mode none are.
          if( ( volatileHeader && fromCentralHeader )
            || this.Streaming )
            this.ExtraHeaders.Add( extraHeader );
        }
      }
      finally
      {
        // CanChangeDates is true again after parsing, even when an exception escapes, so date
        // setters called afterwards take effect whatever an extra header did to the flag.
        this.CanChangeDates = true;
      }
    }

    /// <summary>
    /// Serializes every header in ExtraHeaders, then a fresh instance of each Volatile template, in
    /// that order; forCentralHeader lets each header pick its central or local form.
    /// </summary>
    private byte[] WriteExtraHeaders( ExtraHeaderList availableExtraHeaders, bool forCentralHeader, ItemHeader.TransientData textData )
    {
      MemoryStream ms = null;
      try
      {
        ms = new MemoryStream();

        using( BinaryWriter writer = new BinaryWriter( ms ) )
        {
          // Write out all the descriptors in the item's list.
          // Can contain volatile too.
          foreach( ExtraHeader header in this.ExtraHeaders )
          {
            header.Write( this, textData, writer, forCentralHeader );
          }

          foreach( ExtraHeader definedHeader in availableExtraHeaders )
          {
            if( definedHeader.Volatile )
            {
              // A new instance of a volatile header is created with the
              // properties from the item.
              ExtraHeader instance = definedHeader.CreateInstance( this );
              instance.Write( this, textData, writer, forCentralHeader );
            }
          }
        }

        // ToArray is called after the BinaryWriter has closed the MemoryStream, which MemoryStream
        // permits.
        return ms.ToArray();
      }
      finally
      {
        if( ms != null )
          ms.Dispose();
      }
    }

    /// <summary>
    /// Uses this item's flags and UnicodeOnNonASCIIOnly. The readers pass true, so with the
    /// language flag set, names read from an archive are decoded as UTF-8 in every case.
    /// </summary>
    public Encoding GetEffectiveTextEncoding( bool containsNonASCII )
    {
      return ( GetEffectiveTextEncoding( m_generalBitFlags, m_unicodeOnNonASCIIOnly, containsNonASCII ) );
    }

    public Encoding GetEffectiveTextEncoding( ZipGeneralBitFlags generalBitFlags, bool unicodeOnNonASCIIOnly, bool containsNonASCII )
    {
      // With the language-encoding flag clear, OEM is used regardless of content.
      if( ( generalBitFlags & ZipGeneralBitFlags.LanguageEncoding ) == 0 )
        return Xceed.Utils.Strings.Encoding.OEMEncoding;

      // With the flag set, UTF-8 is used unless UnicodeOnNonASCIIOnly is on and the text is all
      // ASCII. For example, the flag set, the option on and the name "a.txt" fall through to OEM.
      if( !unicodeOnNonASCIIOnly || ( unicodeOnNonASCIIOnly && containsNonASCII ) )
        return Encoding.UTF8;

      return Xceed.Utils.Strings.Encoding.OEMEncoding;
    }

    #endregion Reading and Writing Central and Local Headers
  }
}
