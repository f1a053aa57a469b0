using System;
using System.IO;

namespace Xceed.Compression
{
  /// <summary>
  /// LZMA encoder and decoder. The LZMA method is not supported yet: they exist with the members
  /// that the zip and LZMA streams call.
  /// </summary>
  public class ManagedLZMACompressor : Compressor
  {
    public ManagedLZMACompressor( CompressionLevel level, LZMAHeaderType headerType )
    {
      throw new NotSupportedException( "The LZMA compression method is not supported yet." );
    }

    public ManagedLZMACompressor( LZMAOptions options, LZMAHeaderType headerType )
    {
      throw new NotSupportedException( "The LZMA compression method is not supported yet." );
    }

    public int Compress( byte[] buffer, int offset, int count, bool final, out byte[] output )
    {
      throw new NotSupportedException();
    }

    public void WriteLZMAProperties( Stream stream )
    {
      throw new NotSupportedException();
    }
  }

  public class ManagedLZMADecompressor : Decompressor
  {
    public ManagedLZMADecompressor( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
    {
      throw new NotSupportedException( "The LZMA compression method is not supported yet." );
    }

    public long UncompressedSize
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    public void SetLZMAProperties( byte[] properties )
    {
      throw new NotSupportedException();
    }
  }

  public class LZMAOptions
  {
    public bool UseEndOfStreamMarker
    {
      get { return m_useEndOfStreamMarker; }
      set { m_useEndOfStreamMarker = value; }
    }

    private bool m_useEndOfStreamMarker;
  }
}
