using System;
using System.IO;
using System.IO.Compression;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  /// <summary>
  /// Decompresses the data read from the inner stream. Stored and Deflated data can be read;
  /// compressing and the other methods are not supported yet.
  /// </summary>
  internal class CompressedStream : PassThroughStream
  {
    #region Constructors

    public CompressedStream( Stream inner, CompressionMethod method, CompressionLevel level )
      : base( inner )
    {
      this.Transient = false;

      switch( method )
      {
        case CompressionMethod.Stored:
          m_reader = inner;
          break;

        case CompressionMethod.Deflated:
          m_reader = new DeflateStream( inner, CompressionMode.Decompress, true );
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

    public override bool CanWrite
    {
      get { return false; }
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
        return m_reader.Read( buffer, offset, count );
      }
      catch( InvalidDataException e )
      {
        throw new CompressionException( "The compressed data is invalid.", e );
      }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException( "Compressing is not supported yet." );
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
      if( disposing && m_reader != this.InnerStream )
        m_reader.Dispose();

      base.Dispose( disposing );
    }

    #endregion

    #region Private fields

    private Stream m_reader;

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
