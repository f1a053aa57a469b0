/*
 * Reads and writes the gzip format on top of the base class. ReadHeader and WriteHeader parse or
 * emit the gzip header through a GZipHeader object, then return a Crc32Stream over a Deflate
 * CompressedStream, so the payload is checksummed as it passes. Read and Write count uncompressed
 * bytes. At the end of input, ReadFooter compares the trailing 8 bytes with that checksum and
 * count, and on dispose WriteFooter appends them. The header is locked once handled, so its fields
 * can change only before the first Read or Write. Static Compress and Decompress run whole buffers
 * through a temporary instance over a MemoryStream.
 */
using System;
using System.IO;

using Xceed.Utils.Exceptions;
using Xceed.Utils.Streams;


namespace Xceed.Compression.Formats
{
  public class GZipCompressedStream : FormattedCompressedStream
  {
    #region Private Constants

    /// <summary>
    /// Bits of the flag byte at header offset 3 that say which optional parts follow the fixed 10
    /// bytes.
    /// </summary>
    const byte IsTextFileBit = 0x01;
    const byte HasHeaderChecksumBit = 0x02;
    const byte HasExtraHeaderBit = 0x04;
    const byte HasFilenameBit = 0x08;
    const byte HasCommentBit = 0x10;

    #endregion Private Constants

    #region Private Fields

    /// <summary>
    /// Count of uncompressed bytes passed through Read or Write; the footer stores only its low 32
    /// bits.
    /// </summary>
    Int64 m_uncompressedSize = 0;
    /// <summary>
    /// Filled in by ReadHeader when reading, or read by WriteHeader when writing, and locked after
    /// either.
    /// </summary>
    GZipHeader m_gzipHeader = new GZipHeader();
    CompressionLevel m_level = CompressionLevel.Highest;
    /// <summary>
    /// Passed on to the Deflate CompressedStream; only the constructor that takes
    /// enforceFormatIntegrity can turn it off.
    /// </summary>
    bool m_enforceFormatIntegrity = true;

    #endregion Private Fields

    #region Constructors

    /// <summary>
    /// Direction is left open here: the first Read or Write decides it, and a write uses the
    /// default header.
    /// </summary>
    public GZipCompressedStream( Stream inner )
      : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      Licenser.VerifyLicense();
    }

    public GZipCompressedStream( Stream inner, Xceed.Compression.CompressionLevel level )
      : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );
      if( !Enum.IsDefined( typeof( CompressionLevel ), level ) )
        throw new ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

      Licenser.VerifyLicense();

      m_level = level;
    }

    /// <summary>
    /// Writes the supplied header at once, so the instance is write-only from construction and the
    /// caller's header object is used as is and locked.
    /// </summary>
    public GZipCompressedStream( Stream inner, GZipHeader header, Xceed.Compression.CompressionLevel level )
      : base( inner )
    {

      if( inner == null )
        throw new ArgumentNullException( "inner" );
      if( inner.CanWrite == false )
        throw new ArgumentException( "The inner stream must be writable when using this constructor.", "inner" );
      if( header == null )
        throw new ArgumentNullException( "header" );
      if( !Enum.IsDefined( typeof( CompressionLevel ), level ) )
        throw new ArgumentException( "An attempt was made to use an unknown compression level.", "level" );

      Licenser.VerifyLicense();

      m_gzipHeader = header;
      m_level = level;

      // Forces WriteHeader now, so later writes go straight to the payload stream.
      this.CheckWriteHeader();
    }

    public GZipCompressedStream( Stream inner, Xceed.Compression.CompressionLevel level, bool readHeader )
      : this( inner, level, readHeader, true )
    {
    }

    /// <summary>
    /// With readHeader true the header is parsed here, so Header is filled in before any Read and a
    /// malformed header throws from the constructor.
    /// </summary>
    public GZipCompressedStream( Stream inner, Xceed.Compression.CompressionLevel level, bool readHeader, bool enforceFormatIntegrity )
      : base( inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );
      if( !Enum.IsDefined( typeof( CompressionLevel ), level ) )
        throw new ArgumentException( "An attempt was made to use an unknown compression level.", "level" );
      if( readHeader == true && inner.CanRead == false )
        throw new ArgumentException( "An attempt was made to read the header while the inner stream was not readable.", "inner" );

      Licenser.VerifyLicense();

      m_level = level;
      m_enforceFormatIntegrity = enforceFormatIntegrity;

      if( readHeader == true )
        this.CheckReadHeader();
    }

    #endregion Constructors

    #region Public Properties

    /// <summary>
    /// Same instance the stream reads into or writes from; once the header is handled its setters
    /// throw.
    /// </summary>
    public GZipHeader Header
    {
      get
      {
        return m_gzipHeader;
      }
    }

    #endregion Public Properties

    #region Public Methods

    public static byte[] Compress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return GZipCompressedStream.Compress( buffer, 0, buffer.Length, CompressionLevel.Highest );
    }

    public static byte[] Compress( byte[] buffer, CompressionLevel level )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return GZipCompressedStream.Compress( buffer, 0, buffer.Length, level );
    }

    /// <summary>
    /// An empty slice still yields header, Deflate output and 8-byte footer, because Write with
    /// count 0 still triggers the header and disposal appends the footer.
    /// </summary>
    public static byte[] Compress( byte[] buffer, int offset, int count, CompressionLevel level )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ExceptionThrower.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );
      if( count < 0 )
        ExceptionThrower.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
      if( count > buffer.Length - offset )
        ExceptionThrower.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      MemoryStream rawStream = new MemoryStream();

      using( GZipCompressedStream gzipStream = new GZipCompressedStream( rawStream, level ) )
      {
	      gzipStream.Write( buffer, offset, count );
        // Set before the using block ends so it applies when disposal closes the wrapper; the
        // footer is written during that disposal, which is why ToArray comes only after the block.
        gzipStream.Transient = true;
      }

		  // MemoryStream.ToArray still works after the stream has been closed.
		  return rawStream.ToArray();
	  }

    public static byte[] Decompress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      return GZipCompressedStream.Decompress( buffer, 0, buffer.Length );
    }

    public static byte[] Decompress( byte[] buffer, int offset, int count )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );

      if( offset < 0 )
        ExceptionThrower.ThrowArgumentOutOfRangeException( "offset", offset, "The offset parameter cannot be less than zero." );
      if( count < 0 )
        ExceptionThrower.ThrowArgumentOutOfRangeException( "count", count, "The count parameter cannot be less than zero." );
      if( count > buffer.Length - offset )
        ExceptionThrower.ThrowArgumentOutOfRangeException( "count", count, "The count parameter exceeds the buffer's remaining length after offset." );

      byte[] resultArray = new byte[ 0 ];

      using( MemoryStream rawStream = new MemoryStream( buffer, offset, count ) )
      {
        using( MemoryStream decompressedStream = new MemoryStream() )
        {
          using( GZipCompressedStream gzipStream = new GZipCompressedStream( rawStream ) )
          {
            // Reading until 0 also runs the footer check, so a checksum or size mismatch throws
            // out of Decompress.
            byte[] memory = new byte[ 32768 ];
            int read;
            while( ( read = gzipStream.Read( memory, 0, memory.Length ) ) > 0 )
            {
              decompressedStream.Write( memory, 0, read );
            }
          } //using( GZipCompressedStream gzipStream = new GZipCompressedStream( rawStream ) )

         resultArray = decompressedStream.ToArray();
        }//using( MemoryStream decompressedStream = new MemoryStream() )
      }

      return resultArray;
	  }

    #endregion Public Methods

    #region Stream Overrides

    public override Int32 Read( byte[] buffer, Int32 offset, Int32 count )
    {
      Int32 read = base.Read( buffer, offset, count );

      // Counts what the caller received, which is the uncompressed size the footer refers to.
      m_uncompressedSize += read;

      return read;
    }

    public override void Write( Byte[] buffer, Int32 offset, Int32 count )
    {
      base.Write( buffer, offset, count );

      // Counted only after the write returns, so a throwing write leaves the total unchanged.
      m_uncompressedSize += count;
    }

    #endregion Stream Overrides

    #region FormattedCompressedStream Protected Methods

    protected override Stream ReadHeader( Stream stream )
    {
      byte[] header = null;
      bool containsExtraHeader = false;
      bool containsFilename = false;
      bool containsComment = false;
      int headerChecksum = 0;

      // BinaryReader.Close closes the stream it wraps, so the reader gets a TransientStream over
      // the wrapper rather than the wrapper itself, which is reused for the payload below.
      BinaryReader reader = new BinaryReader( new TransientStream( stream ) );

      try
      {
        // ReadBytes returns fewer than 10 bytes only when the input ends early.
        header = reader.ReadBytes( 10 );

        // Empty input counts as an empty payload: the wrapper is returned, Read yields 0 at once,
        // and SetReservedFooter(8) below is never reached.
        if( header == null || header.Length == 0 )
          return new TransientStream( stream );
        if( header.Length != 10 )
          throw new IOException( "There is not enough data in the stream." );

        // Reserves the 8 trailing bytes, CRC-32 then uncompressed size, that ReadFooter later
        // obtains through GetFooter.
        this.SetReservedFooter( 8 );

        // Bytes 0 and 1 are the gzip signature, and byte 2 is the compression method, where only 8
        // (Deflate) is accepted.
        if( header[ 0 ] != 0x1F || header[ 1 ] != 0x8B )
          throw new IOException( "The compressed data contains an invalid header signature." );
        if( header[ 2 ] != 0x08 )
          throw new NotSupportedException( "An attempt was made to use an unsupported compression method. Only Deflate is supported by the GZipCompressedStream." );

        m_gzipHeader.IsTextFile = ( ( header[ 3 ] & GZipCompressedStream.IsTextFileBit ) != 0 );
        m_gzipHeader.HasHeaderChecksum = ( ( header[ 3 ] & GZipCompressedStream.HasHeaderChecksumBit ) != 0 );
        containsExtraHeader = ( ( header[ 3 ] & GZipCompressedStream.HasExtraHeaderBit ) != 0 );
        containsFilename = ( ( header[ 3 ] & GZipCompressedStream.HasFilenameBit ) != 0 );
        containsComment = ( ( header[ 3 ] & GZipCompressedStream.HasCommentBit ) != 0 );

        // Bytes 4 to 7 hold the modification time in seconds since 1970; they are scaled to 100-ns
        // ticks for FromFileTime, so 60 seconds become 600,000,000 ticks plus the offset.
        UInt32 totalSeconds = BitConverter.ToUInt32( header, 4 );
        System.Int64 fileTime = ( ( System.Int64 )totalSeconds * 10000000 ) + 116444736000000000;  //add the seconds from 1601 to 1970
        m_gzipHeader.LastWriteDateTime = System.DateTime.FromFileTime( fileTime ).ToLocalTime();

        // The header checksum is one CRC-32 chained over the header bytes in file order: the fixed
        // 10 bytes, the extra-field length and data, then the name and the comment, each with its
        // zero terminator.
        if( m_gzipHeader.HasHeaderChecksum == true )
          headerChecksum = Crc32Stream.CalculateCrc32( header, 0, header.Length, headerChecksum );

        m_gzipHeader.ExtraHeader = null;

        if( containsExtraHeader == true )
        {
          // The extra field is a 2-byte length followed by that many bytes; a length of 0 leaves
          // ExtraHeader null.
          UInt16 extraHeaderLength = reader.ReadUInt16();

          if( extraHeaderLength > 0 )
            m_gzipHeader.ExtraHeader = reader.ReadBytes( extraHeaderLength );

          if( m_gzipHeader.HasHeaderChecksum == true )
          {
            byte[] extraHeaderLengthArray = BitConverter.GetBytes( extraHeaderLength );
            headerChecksum = Crc32Stream.CalculateCrc32( extraHeaderLengthArray, 0, extraHeaderLengthArray.Length, headerChecksum );

            if( extraHeaderLength > 0 )
              headerChecksum = Crc32Stream.CalculateCrc32( m_gzipHeader.ExtraHeader, 0, ( Int32 )extraHeaderLength, headerChecksum );
          }
        }

        m_gzipHeader.FileName = string.Empty;

        if( containsFilename == true )
        {
          using( MemoryStream filenameStream = new MemoryStream() )
          {
            byte filenameByte = 0;

            // Collects bytes up to the zero terminator; BinaryReader.ReadByte throws if the input
            // ends first.
            while( ( filenameByte = reader.ReadByte() ) != 0 )
            {
              filenameStream.WriteByte( filenameByte );
            }

            byte[] filenameByteArray = filenameStream.ToArray();
            // The extra zero byte restores the terminator, so the checksum covers the name exactly
            // as stored.
            byte[] filenameAsDecodedByteArray = new byte[ filenameByteArray.Length + 1 ];
            filenameByteArray.CopyTo( filenameAsDecodedByteArray, 0 );

            if( m_gzipHeader.HasHeaderChecksum == true )
            {
              headerChecksum = Crc32Stream.CalculateCrc32( filenameAsDecodedByteArray, 0, filenameAsDecodedByteArray.Length, headerChecksum );
            }

            // Decoded with the platform default encoding, the same one WriteHeader uses to encode.
            System.Text.Encoding encoding = System.Text.Encoding.Default;
            m_gzipHeader.FileName = encoding.GetString( filenameByteArray, 0, filenameByteArray.Length );
          }
        }

        m_gzipHeader.Comment = string.Empty;

        if( containsComment == true )
        {
          using( MemoryStream commentStream = new MemoryStream() )
          {
            byte commentByte = 0;

            // Same zero-terminated layout and checksum handling as the file name.
            while( ( commentByte = reader.ReadByte() ) != 0 )
            {
              commentStream.WriteByte( commentByte );
            }

            byte[] commentByteArray = commentStream.ToArray();
            byte[] commentAsDecodedByteArray = new byte[ commentByteArray.Length + 1 ];
            commentByteArray.CopyTo( commentAsDecodedByteArray, 0 );

            if( m_gzipHeader.HasHeaderChecksum == true )
            {
              headerChecksum = Crc32Stream.CalculateCrc32( commentAsDecodedByteArray, 0, commentAsDecodedByteArray.Length, headerChecksum );
            }

            System.Text.Encoding encoding = System.Text.Encoding.Default;
            m_gzipHeader.Comment = encoding.GetString( commentByteArray, 0, commentByteArray.Length );
          }
        }

        if( m_gzipHeader.HasHeaderChecksum == true )
        {
          // Accepts either the low 16 bits of the CRC-32 or the XOR of its two halves, so a CRC of
          // 0x12345678 matches a stored 0x5678 or 0x444C.
          ushort lo = ( ushort )( headerChecksum & 0xFFFF );
          ushort headerChecksumFromFile = reader.ReadUInt16();

          if( headerChecksumFromFile != lo )
          {
            ushort mod = ( ushort )( ( ( uint )headerChecksum >> 16 ) ^ ( headerChecksum & 0xFFFF ) );

            if( headerChecksumFromFile != mod )
              throw new IOException( "The compressed data contains an invalid header checksum." );
          }
        }
      }
      finally
      {
        reader.Close();
      }

      // From here on, the header's setters throw.
      m_gzipHeader.Lock();


      // The Deflate payload reads from the same wrapper, right after the header. It is wrapped in
      // a Crc32Stream, whose running checksum ReadFooter compares with the stored one.
      CompressedStream compressedStream = new CompressedStream( stream, CompressionMethod.Deflated, ( CompressionLevel )( 128 + ( int )m_level ), m_enforceFormatIntegrity );
      compressedStream.Transient = true;
      return new Crc32Stream( compressedStream, ChecksumType.CRC32 );
    }


    protected override Stream WriteHeader( Stream stream )
    {
      // Fixed part: the signature, method 8 (Deflate), the flags, the 4-byte time, byte 8 left at
      // 0, and byte 9 set to 0xFF, which gzip defines as an unknown operating system.
      byte[] header = new byte[ 10 ];
      bool containsExtraHeader = false;
      bool containsFilename = false;
      bool containsComment = false;
      int headerChecksum = 0;

      BinaryWriter writer = new BinaryWriter( new TransientStream( stream ) );

      try
      {
        header[ 0 ] = 0x1F;
        header[ 1 ] = 0x8B;
        header[ 2 ] = 0x08;
        header[ 3 ] = 0x00;

        if( m_gzipHeader.IsTextFile == true )
          header[ 3 ] |= GZipCompressedStream.IsTextFileBit;

        if( m_gzipHeader.HasHeaderChecksum == true )
          header[ 3 ] |= GZipCompressedStream.HasHeaderChecksumBit;

        // GZipHeader turns null into empty values, so these Length checks never meet null; an
        // empty field sets no flag and writes nothing.
        if( m_gzipHeader.ExtraHeader.Length > 0 )
        {
          containsExtraHeader = true;
          header[ 3 ] |= GZipCompressedStream.HasExtraHeaderBit;
        }

        if( m_gzipHeader.FileName.Length > 0 )
        {
          containsFilename = true;
          header[ 3 ] |= GZipCompressedStream.HasFilenameBit;
        }

        if( m_gzipHeader.Comment.Length > 0 )
        {
          containsComment = true;
          header[ 3 ] |= GZipCompressedStream.HasCommentBit;
        }

        System.DateTime localTime = m_gzipHeader.LastWriteDateTime;
        System.DateTime utcTime = localTime.ToUniversalTime();
        System.Int64 fileTime = utcTime.ToFileTime();  

        // Converts back to seconds since 1970: a time 60 seconds after 1970 UTC gives fileTime
        // equal to the offset plus 600,000,000, so totalSeconds is 60.
        UInt32 totalSeconds = ( UInt32 )( ( fileTime - 116444736000000000 ) / 10000000 );  //substract the seconds from 1601 to 1970
        byte[] totalSecondsArray = BitConverter.GetBytes( totalSeconds );
        totalSecondsArray.CopyTo( header, 4 );

        header[ 9 ] = 0xFF;

        writer.Write( header );

        // The checksum is chained over the same byte sequence ReadHeader hashes, so a header this
        // class writes passes its own check.
        if( m_gzipHeader.HasHeaderChecksum == true )
          headerChecksum = Crc32Stream.CalculateCrc32( header, 0, header.Length, headerChecksum );

        if( containsExtraHeader == true )
        {
          UInt16 extraHeaderLength = ( UInt16 )m_gzipHeader.ExtraHeader.Length;

          if( m_gzipHeader.HasHeaderChecksum == true )
          {
            byte[] extraHeaderLengthArray = BitConverter.GetBytes( extraHeaderLength );
            headerChecksum = Crc32Stream.CalculateCrc32( extraHeaderLengthArray, 0, extraHeaderLengthArray.Length, headerChecksum );
            headerChecksum = Crc32Stream.CalculateCrc32( m_gzipHeader.ExtraHeader, 0, ( Int32 )extraHeaderLength, headerChecksum );
          }

          writer.Write( extraHeaderLength );
          writer.Write( m_gzipHeader.ExtraHeader );
        }

        if( containsFilename == true )
        {
          System.Text.Encoding encoding = System.Text.Encoding.Default;
          byte[] filenameByteArray = encoding.GetBytes( m_gzipHeader.FileName );
          // The extra byte stays 0 and becomes the terminator written after the name.
          byte[] filenameAsEncodedByteArray = new byte[ filenameByteArray.Length + 1 ];
          filenameByteArray.CopyTo( filenameAsEncodedByteArray, 0 );

          if( m_gzipHeader.HasHeaderChecksum == true )
          {
            headerChecksum = Crc32Stream.CalculateCrc32( filenameAsEncodedByteArray, 0, filenameAsEncodedByteArray.Length, headerChecksum );
          }

          writer.Write( filenameAsEncodedByteArray );
        }

        if( containsComment == true )
        {
          System.Text.Encoding encoding = System.Text.Encoding.Default;
          byte[] commentByteArray = encoding.GetBytes( m_gzipHeader.Comment );
          byte[] commentAsEncodedByteArray = new byte[ commentByteArray.Length + 1 ];
          commentByteArray.CopyTo( commentAsEncodedByteArray, 0 );

          if( m_gzipHeader.HasHeaderChecksum == true )
          {
            headerChecksum = Crc32Stream.CalculateCrc32( commentAsEncodedByteArray, 0, commentAsEncodedByteArray.Length, headerChecksum );
          }

          writer.Write( commentAsEncodedByteArray );
        }

        if( m_gzipHeader.HasHeaderChecksum == true )
        {
          // Only the low 16 bits are stored, which is the first form ReadHeader accepts.
          ushort crc16 = ( ushort )( headerChecksum & 0xFFFF );
          writer.Write( crc16 );
        }
      }
      finally
      {
        writer.Close();
      }

      m_gzipHeader.Lock();

      // Same chain as in ReadHeader. Writes pass through the Crc32Stream before reaching the
      // Deflate stream, so its Checksum covers the uncompressed bytes that WriteFooter stores.
      CompressedStream compressedStream = new CompressedStream( stream, CompressionMethod.Deflated, ( CompressionLevel )( 128 + ( int )m_level ), m_enforceFormatIntegrity );
      compressedStream.Transient = true;
      return new Crc32Stream( compressedStream, ChecksumType.CRC32 );
    }

    protected override void ReadFooter( Stream stream )
    {
      // FooterSize is 8 only after ReadHeader has read a full header; otherwise there is no footer
      // to compare.
      if( this.FooterSize > 0 )
      {
        byte[] buffer = new byte[ 8 ];
        // Fills the 8 reserved trailing bytes: the CRC-32 at offset 0 and the uncompressed size
        // modulo 2^32 at offset 4.
        this.GetFooter( buffer, 0 );

        UInt32 checksum = BitConverter.ToUInt32( buffer, 0 );
        // InnerStream is the Crc32Stream that ReadHeader returned.
        Crc32Stream checksumStream = this.InnerStream as Crc32Stream;

        if( ( Int32 )checksum != checksumStream.Checksum )
          throw new IOException( "The calculated checksum differs from the stored checksum." );

        UInt32 uncompressedSize = BitConverter.ToUInt32( buffer, 4 );

        // Only the low 32 bits are compared, so 5,000,000,000 bytes match a stored 705,032,704.
        if( ( m_uncompressedSize & 0xFFFFFFFF ) != uncompressedSize )
          throw new IOException( "The calculated uncompressed size differs from the stored uncompressed size." );
      }
    }

    protected override void WriteFooter( Stream stream )
    {
      // Called from Dispose after the payload stream was closed, so the checksum and count are
      // final.
      Crc32Stream checksumStream = this.InnerStream as Crc32Stream;

      // The footer is the CRC-32 then the size, 4 bytes each, in the order ReadFooter expects.
      stream.Write( BitConverter.GetBytes( ( UInt32 )checksumStream.Checksum ), 0, 4 );
      stream.Write( BitConverter.GetBytes( ( UInt32 )( m_uncompressedSize & 0xFFFFFFFF ) ), 0, 4 );
    }

    #endregion FormattedCompressedStream Protected Methods
  } // GZipCompressedStream 
} // namespace Xceed.Compression.Formats 
