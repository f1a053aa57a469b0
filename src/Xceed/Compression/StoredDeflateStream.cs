using System;
using System.IO;

namespace Xceed.Compression
{
  /// <summary>
  /// A stand-in for a Deflate64 compressor, which no package has: the data is written in stored
  /// deflate blocks (block type 00) of at most 65535 bytes, which every Deflate64 reader takes.
  /// Nothing is compressed.
  /// </summary>
  internal class StoredDeflateStream : BlockStream
  {
    public StoredDeflateStream( Stream inner )
      : base( inner, 65535 )
    {
    }

    public override bool CanRead
    {
      get { return false; }
    }

    // The block header bits (final, type 00) padded to a byte, then LEN and NLEN.
    protected override void WriteBlock( bool final )
    {
      byte[] header = new byte[ 5 ];
      header[ 0 ] = ( byte )( final ? 1 : 0 );
      header[ 1 ] = ( byte )m_blockLength;
      header[ 2 ] = ( byte )( m_blockLength >> 8 );
      header[ 3 ] = ( byte )~header[ 1 ];
      header[ 4 ] = ( byte )~header[ 2 ];

      this.InnerStream.Write( header, 0, 5 );
      this.InnerStream.Write( m_block, 0, m_blockLength );
      m_blockLength = 0;
    }
  }
}
