using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  /// <summary>
  /// A stand-in for a Deflate64 compressor, which no package has: the data is written in stored
  /// deflate blocks (block type 00) of at most 65535 bytes, which every Deflate64 reader takes.
  /// Nothing is compressed.
  /// </summary>
  internal class StoredDeflateStream : PassThroughStream
  {
    public StoredDeflateStream( Stream inner )
      : base( inner )
    {
    }

    public override bool CanRead
    {
      get { return false; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      while( count > 0 )
      {
        // A full block is written once more data comes, since only the last one is final.
        if( m_blockLength == m_block.Length )
          this.WriteBlock( false );

        int length = Math.Min( count, m_block.Length - m_blockLength );
        Array.Copy( buffer, offset, m_block, m_blockLength, length );
        m_blockLength += length;
        offset += length;
        count -= length;
      }
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && !this.IsClosed )
        this.WriteBlock( true );

      base.Dispose( disposing );
    }

    // The block header bits (final, type 00) padded to a byte, then LEN and NLEN.
    private void WriteBlock( bool final )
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

    private byte[] m_block = new byte[ 65535 ];
    private int m_blockLength;
  }
}
