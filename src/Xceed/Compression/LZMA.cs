using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace Xceed.Compression
{
  /// <summary>
  /// LZMA encoder, on SharpCompress's LZMA coder, with an end-of-stream marker. A zip header
  /// comes before the data: the 2-byte version of the coder, the 2-byte size of the properties,
  /// then the 5 properties bytes.
  /// </summary>
  public class ManagedLZMACompressor : Compressor
  {
    public ManagedLZMACompressor( CompressionLevel level, LZMAHeaderType headerType )
    {
      m_headerType = headerType;

      // The dictionary grows with the level: 64 KB, 1 MB or 16 MB.
      int dictionarySize = ( level <= CompressionLevel.Lowest ) ? ( 1 << 16 ) : ( ( level == CompressionLevel.Highest ) ? ( 1 << 24 ) : ( 1 << 20 ) );
      m_encoderProperties = new LzmaEncoderProperties( true, dictionarySize );
    }

    public ManagedLZMACompressor( LZMAOptions options, LZMAHeaderType headerType )
    {
      m_headerType = headerType;
      m_encoderProperties = new LzmaEncoderProperties( options.UseEndOfStreamMarker );
    }

    /// <summary>
    /// Called empty before the data, which goes through a CompressedStream: it gives no output.
    /// </summary>
    public int Compress( byte[] buffer, int offset, int count, bool final, out byte[] output )
    {
      if( count > 0 )
        throw new NotSupportedException( "The data is compressed through a CompressedStream." );

      output = new byte[ 0 ];
      return 0;
    }

    /// <summary>
    /// Writes the 5 properties bytes of the encoder that then writes to the same stream.
    /// </summary>
    public void WriteLZMAProperties( Stream stream )
    {
      m_encoder = new LzmaStream( m_encoderProperties, false, stream );
      stream.Write( m_encoder.Properties, 0, m_encoder.Properties.Length );
    }

    internal override Stream CreateStream( Stream inner )
    {
      LzmaStream stream = m_encoder ?? new LzmaStream( m_encoderProperties, false, inner );

      if( m_headerType == LZMAHeaderType.Zip )
      {
        inner.Write( new byte[] { 9, 20, 5, 0 }, 0, 4 );
        inner.Write( stream.Properties, 0, stream.Properties.Length );
      }

      return stream;
    }

    private LZMAHeaderType m_headerType;
    private LzmaEncoderProperties m_encoderProperties;
    private LzmaStream m_encoder;
  }

  /// <summary>
  /// LZMA decoder, on SharpCompress's LZMA coder. A size of -1 is not known: the data then
  /// ends with its end-of-stream marker or with the inner stream.
  /// </summary>
  public class ManagedLZMADecompressor : Decompressor
  {
    public ManagedLZMADecompressor( long compressedSize, long uncompressedSize, LZMAHeaderType headerType )
    {
      m_compressedSize = compressedSize;
      m_uncompressedSize = uncompressedSize;
      m_headerType = headerType;
    }

    public long UncompressedSize
    {
      get { return m_uncompressedSize; }
      set { m_uncompressedSize = value; }
    }

    internal override Stream CreateStream( Stream inner )
    {
      long compressedSize = m_compressedSize;

      if( m_headerType == LZMAHeaderType.Zip )
      {
        BinaryReader reader = new BinaryReader( inner );
        reader.ReadUInt16();
        m_properties = reader.ReadBytes( reader.ReadUInt16() );

        if( compressedSize >= 0 )
          compressedSize -= 4 + m_properties.Length;
      }

      // An empty item has nothing to decode, whether or not an end marker follows.
      if( m_uncompressedSize == 0 )
        return Stream.Null;

      return new LzmaStream( m_properties, inner, compressedSize, m_uncompressedSize );
    }

    /// <summary>
    /// The properties are the first 5 bytes.
    /// </summary>
    public void SetLZMAProperties( byte[] properties )
    {
      m_properties = new byte[ 5 ];
      Array.Copy( properties, m_properties, 5 );
    }

    private long m_compressedSize;
    private long m_uncompressedSize;
    private LZMAHeaderType m_headerType;
    private byte[] m_properties;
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
