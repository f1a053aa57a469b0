using System;
using System.IO;
using System.IO.Compression;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  /// <summary>
  /// Compresses the data written to a writable inner stream, and decompresses the data read
  /// from any other. Stored and Deflated are supported; the other methods are not yet.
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
        case CompressionMethod.BZip2:
        case CompressionMethod.LZMA:
        case CompressionMethod.PPMd:
        case CompressionMethod.BWT:
          throw new NotSupportedException( "The " + method + " compression method is not supported yet." );

        default:
          throw new ArgumentException( "Unknown compression method.", "method" );
      }
    }

    public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level, bool enforceFormatIntegrity )
      : base( inner )
    {
      throw new NotSupportedException( "Formatted compressed streams are not supported yet." );
    }

    public CompressedStream( Stream inner, Compressor compressor )
      : base( inner )
    {
      throw new NotSupportedException( "Compressing is not supported yet." );
    }

    public CompressedStream( Stream inner, Decompressor decompressor )
      : base( inner )
    {
      throw new NotSupportedException( "Decompressing with a decompressor is not supported yet." );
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
      catch( InvalidDataException e )
      {
        throw new CompressionException( "The compressed data is invalid.", e );
      }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_engine.Write( buffer, offset, count );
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

    #region Private fields

    private Stream m_engine;
    private bool m_writing;

    #endregion
  }

  /// <summary>
  /// A compression engine handed to a CompressedStream.
  /// </summary>
  public abstract class Compressor
  {
  }

  /// <summary>
  /// A decompression engine handed to a CompressedStream.
  /// </summary>
  public abstract class Decompressor
  {
  }
}
