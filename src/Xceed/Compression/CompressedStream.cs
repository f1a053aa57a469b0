using System;
using System.IO;
using System.IO.Compression;
using SharpCompress.Compressors.BZip2;
using SharpCompress.Compressors.Deflate64;
using SharpCompress.Compressors.PPMd;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  /// <summary>
  /// Compresses the data written to a writable inner stream, and decompresses the data read
  /// from any other. Deflated uses System.IO.Compression; Deflate64 (read), BZip2, LZMA and
  /// PPMd use SharpCompress; Deflate64 is written in stored blocks and BWT is this library's
  /// own stand-in (see StoredDeflateStream and BwtStream).
  /// </summary>
  internal class CompressedStream : PassThroughStream
  {
    #region Constructors

    public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level )
      : base( inner )
    {
      this.Transient = false;
      m_writing = inner.CanWrite;

      switch( method )
      {
        case CompressionMethod.Stored:
          m_engine = inner;
          break;

        case CompressionMethod.Deflated:
          m_engine = m_writing
            ? new DeflateStream( inner, CompressedStream.ToDeflateLevel( level ), true )
            : new DeflateStream( inner, CompressionMode.Decompress, true );
          break;

        case CompressionMethod.Deflated64:
          m_engine = m_writing
            ? ( Stream )new StoredDeflateStream( inner )
            : new Deflate64Stream( inner, SharpCompress.Compressors.CompressionMode.Decompress );
          break;

        case CompressionMethod.BZip2:
          m_engine = new BZip2Stream( inner, m_writing ? SharpCompress.Compressors.CompressionMode.Compress : SharpCompress.Compressors.CompressionMode.Decompress, false );
          break;

        case CompressionMethod.LZMA:
          m_engine = m_writing
            ? new ManagedLZMACompressor( level, LZMAHeaderType.Zip ).CreateStream( inner )
            : new ManagedLZMADecompressor( -1, -1, LZMAHeaderType.Zip ).CreateStream( inner );
          break;

        case CompressionMethod.PPMd:
          m_engine = CompressedStream.CreatePpmdStream( inner, level, m_writing );
          break;

        case CompressionMethod.BWT:
          m_engine = new BwtStream( inner, m_writing );
          break;

        default:
          throw new ArgumentException( "Unknown compression method.", "method" );
      }
    }

    /// <summary>
    /// The body of a formatted stream: 128 is added to its level, and the format checks its
    /// integrity itself.
    /// </summary>
    public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level, bool enforceFormatIntegrity )
      : this( inner, method, ( CompressionLevel )( ( int )level & 0x7F ) )
    {
    }

    public CompressedStream( Stream inner, Compressor compressor )
      : base( inner )
    {
      this.Transient = false;
      m_writing = true;
      m_engine = compressor.CreateStream( inner );
    }

    public CompressedStream( Stream inner, Decompressor decompressor )
      : base( inner )
    {
      this.Transient = false;
      m_engine = decompressor.CreateStream( inner );
    }

    #endregion

    #region Stream implementation

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanRead
    {
      get { return !m_writing; }
    }

    public override bool CanWrite
    {
      get { return m_writing; }
    }

    public override long Length
    {
      get { throw new NotSupportedException(); }
    }

    public override long Position
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      try
      {
        return m_engine.Read( buffer, offset, count );
      }
      catch( Exception e ) when( e is InvalidDataException || e is SharpCompress.Common.SharpCompressException )
      {
        throw new CompressionException( "The compressed data is invalid.", e );
      }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_engine.Write( buffer, offset, count );
      m_written |= ( count > 0 );
    }

    public override void Flush()
    {
      m_engine.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException();
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && m_engine != this.InnerStream )
        m_engine.Dispose();

      // A deflate stream holds at least its final block, which DeflateStream writes only after data.
      if( disposing && !this.IsClosed && m_writing && !m_written && m_engine is DeflateStream )
        this.InnerStream.Write( new byte[] { 3, 0 }, 0, 2 );

      base.Dispose( disposing );
    }

    #endregion

    /// <summary>
    /// None stores the data in deflate blocks, Lowest compresses fastest, Normal and Highest
    /// compress best.
    /// </summary>
    private static System.IO.Compression.CompressionLevel ToDeflateLevel( CompressionLevel level )
    {
      switch( level )
      {
        case CompressionLevel.None:
          return System.IO.Compression.CompressionLevel.NoCompression;

        case CompressionLevel.Lowest:
          return System.IO.Compression.CompressionLevel.Fastest;

        default:
          return System.IO.Compression.CompressionLevel.Optimal;
      }
    }

    /// <summary>
    /// The zip variant I of PPMd: a 2-byte header holds the model order, the memory size in MB
    /// and the restoration method, then the coded data.
    /// </summary>
    private static Stream CreatePpmdStream( Stream inner, CompressionLevel level, bool writing )
    {
      PpmdProperties properties;

      if( writing )
      {
        switch( level )
        {
          case CompressionLevel.None:
          case CompressionLevel.Lowest:
            properties = new PpmdProperties( 4 << 20, 4 );
            break;

          case CompressionLevel.Highest:
            properties = new PpmdProperties( 64 << 20, 16 );
            break;

          default:
            properties = new PpmdProperties( 16 << 20, 6 );
            break;
        }

        inner.Write( properties.Properties, 0, 2 );
      }
      else
      {
        properties = new PpmdProperties( new BinaryReader( inner ).ReadBytes( 2 ) );
      }

      return new PpmdStream( properties, inner, writing );
    }

    #region Private fields

    private Stream m_engine;
    private bool m_writing;
    private bool m_written;

    #endregion
  }

  /// <summary>
  /// A compression engine handed to a CompressedStream.
  /// </summary>
  public abstract class Compressor
  {
    /// <summary>
    /// The stream that compresses what is written to it into the inner stream.
    /// </summary>
    internal abstract Stream CreateStream( Stream inner );
  }

  /// <summary>
  /// A decompression engine handed to a CompressedStream.
  /// </summary>
  public abstract class Decompressor
  {
    /// <summary>
    /// The stream that reads the inner stream decompressed.
    /// </summary>
    internal abstract Stream CreateStream( Stream inner );
  }
}
