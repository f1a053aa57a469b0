using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  /// <summary>
  /// Gathers the data written into blocks of a given size, each handed to WriteBlock when full
  /// and more data comes, the last one when the stream is closed.
  /// </summary>
  internal abstract class BlockStream : PassThroughStream
  {
    protected BlockStream( Stream inner, int blockSize )
      : base( inner )
    {
      m_block = new byte[ blockSize ];
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      while( count > 0 )
      {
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
      if( disposing && this.CanWrite && !this.IsClosed )
        this.WriteBlock( true );

      base.Dispose( disposing );
    }

    /// <summary>
    /// Writes the gathered block, then empties it.
    /// </summary>
    protected abstract void WriteBlock( bool final );

    protected byte[] m_block;
    protected int m_blockLength;
  }
}
