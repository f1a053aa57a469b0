/*
 * Reads and writes an LZMA stream with a 13-byte header: 5 property bytes followed by an 8-byte
 * uncompressed size. WriteHeader emits the properties from a ManagedLZMACompressor and a size of
 * -1, then returns a CompressedStream on that compressor. ReadHeader parses the same 13 bytes into
 * a ManagedLZMADecompressor and returns a CompressedStream on it. No footer is read or written.
 * Static Compress and Decompress run whole buffers through a temporary instance.
 */
using System;
using System.IO;

using Xceed.Utils.Exceptions;


namespace Xceed.Compression.Formats
{
  public class LZMACompressedStream : FormattedCompressedStream
  {
    #region Private Fields

    /// <summary>
    /// Used only when writing; reading takes its settings from the header bytes.
    /// </summary>
    LZMAOptions m_options;

    #endregion

    public LZMACompressedStream( Stream inner )
      : this( inner, new LZMAOptions() )
    {
    }

    /// <summary>
    /// Direction is decided by the first Read or Write, as in the base class.
    /// </summary>
    public LZMACompressedStream( Stream inner, LZMAOptions options )
      : base( inner )
    {
      Licenser.VerifyLicense();
      m_options = options;
    } // LZMACompressedStream() 

    #region Public Methods

    public static byte[] Compress( byte[] buffer )
    {
      return LZMACompressedStream.Compress( buffer, 0, buffer.Length );
    }

    public static byte[] Compress( byte[] buffer, int offset, int count )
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

      using( LZMACompressedStream compressedStream = new LZMACompressedStream( rawStream ) )
      {
        compressedStream.Write( buffer, offset, count );
          // Set before disposal so it applies when the wrapper is closed; ToArray follows the
          // block because disposal finishes the output.
          compressedStream.Transient = true;
      }

		  return rawStream.ToArray();
    }

    public static byte[] Decompress( byte[] buffer )
    {
      if( buffer == null )
        throw new ArgumentNullException( "buffer" );
      
      return LZMACompressedStream.Decompress( buffer, 0, buffer.Length );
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

      byte[] resultArray = new byte[0];

      using( MemoryStream rawStream = new MemoryStream( buffer, offset, count ) )
      {
        using( MemoryStream decompressedStream = new MemoryStream() )
        {
          using( LZMACompressedStream compressedStream = new LZMACompressedStream( rawStream ) )
          {
            // Read ends when it returns 0, which runs ReadFooter; here that does nothing, so the
            // decompressor alone decides where the data ends.
            byte[] memory = new byte[ 65536 ];
            int read;
            while( ( read = compressedStream.Read( memory, 0, memory.Length ) ) > 0 )
            {
              decompressedStream.Write( memory, 0, read );
            }
          } //using( LZMACompressedStream compressedStream = new LZMACompressedStream( rawStream ) )

         resultArray = decompressedStream.ToArray();
        }//using( MemoryStream decompressedStream = new MemoryStream() )
      }

      return resultArray;
    } // Decompress() 

    #endregion Public Methods

    #region FormattedCompressedStream Protected Methods

    protected override Stream ReadHeader( Stream stream )
    {
      ManagedLZMADecompressor decompressor = new ManagedLZMADecompressor( -1, -1, LZMAHeaderType.None );
      byte[] buffer = new byte[ 13 ];
      // The private four-argument Read loops, since a single Stream.Read may return fewer bytes
      // than asked.
      int read = this.Read( stream, buffer, 0, 5 );
      
      if( read < 5 )
        throw new IOException( "There is not enough data in the stream to read a proper LZMA header." );

      decompressor.SetLZMAProperties( buffer );

      // The size goes into bytes 5 to 12; a stream written by this class holds -1 there, and that
      // is the value UncompressedSize receives.
      read = this.Read( stream, buffer, 5, 8 );

      if( read < 8 )
        throw new IOException( "There is not enough data in the stream to read a proper LZMA header." );

      decompressor.UncompressedSize = BitConverter.ToInt64( buffer, 5 );

      // Payload decoding starts right after the 13 header bytes, on the same wrapper.
      CompressedStream compressedStream = new CompressedStream( stream, decompressor );
      compressedStream.Transient = true;
      
      return compressedStream;
    } // ReadHeader() 

    protected override Stream WriteHeader( Stream stream )
    {
      // The size is written as -1, meaning unknown, so the decoder needs the end-of-stream marker
      // to find where the data ends. Note that this changes the caller's options object.
      m_options.UseEndOfStreamMarker = true;

      ManagedLZMACompressor compressor = new ManagedLZMACompressor( m_options, LZMAHeaderType.None );

      byte[] properties;
      // Runs once with no data before the properties are written; the array it returns is not
      // kept, because the variable is reused for the size bytes.
      compressor.Compress( null, 0, 0, false, out properties );

      compressor.WriteLZMAProperties( stream );
      Int64 unknown = -1;
      properties = BitConverter.GetBytes( unknown );
      // The 8-byte size of -1 completes the 13-byte header that ReadHeader expects.
      stream.Write( properties, 0, properties.Length );

      CompressedStream compressedStream = new CompressedStream( stream, compressor );

      compressedStream.Transient = true;

      return compressedStream;
    } // WriteHeader() 

    /// <summary>
    /// Nothing follows the LZMA data, so neither footer method has any work.
    /// </summary>
    protected override void ReadFooter( Stream stream )
    {
    } // ReadFooter() 

    protected override void WriteFooter( Stream stream )
    {
    } // WriteFooter() 

    #endregion FormattedCompressedStream Protected Methods

    #region Private Methods

    /// <summary>
    /// Returns fewer than length bytes only when the stream ends: asking for 8 when 3 remain
    /// returns 3, which ReadHeader turns into an IOException.
    /// </summary>
    private int Read( Stream stream, byte[] data, int offset, int length )
    {
      int bytesRead = 0;

      while( bytesRead < length )
      {
        int read = stream.Read( data, offset, length - bytesRead );
        
        // A read of 0 means the stream has ended, and returning the partial count lets the caller
        // report the shortfall.
        if( read <= 0 )
          return bytesRead;
        
        offset += read;
        bytesRead += read;
      }

      return bytesRead;
    }

    #endregion Private Methods

  } // LZMACompressedStream 
} // namespace Xceed.Compression.Formats 
