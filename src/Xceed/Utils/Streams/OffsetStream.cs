/*
 * Exposes the bytes from offset to offset plus length of the inner stream as a read-only stream
 * whose position counts from zero. Each read first moves the inner stream, when it can seek, to
 * offset plus this position, so other users of the inner stream may move it between reads.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  /// <summary>
  /// A window of the inner stream: position 0 is the inner stream's offset, and reading stops
  /// after the length. Closing it leaves the inner stream open.
  /// </summary>
  internal class OffsetStream : PassThroughStream
  {
    public OffsetStream( Stream inner, long offset, long length )
      : base( inner )
    {
      m_offset = offset;
      m_length = length;
      m_position = 0;
    }

    public override bool CanWrite
    {
      get { return false; }
    }

    public override long Length
    {
      get { return m_length; }
    }

    public override long Position
    {
      get { return m_position; }
      set { this.Seek( value, SeekOrigin.Begin ); }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( this.InnerStream.CanSeek && this.InnerStream.Position != m_offset + m_position )
        this.InnerStream.Seek( m_offset + m_position, SeekOrigin.Begin );

      // The count is clipped to what is left: with length 100 and position 90, a request for 50
      // reads at most 10, and at the end 0 is returned.
      int read = base.Read( buffer, offset, ( int )Math.Min( count, m_length - m_position ) );
      m_position += read;
      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      throw new NotSupportedException();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      if( origin == SeekOrigin.Current )
        offset += m_position;
      else if( origin == SeekOrigin.End )
        offset += m_length;

      // Keeps the position within 0 to length; a position equal to length is allowed.
      if( offset < 0 || offset > m_length )
        throw new ArgumentOutOfRangeException( "offset" );

      m_position = offset;
      return m_position;
    }

    public override void SetLength( long value )
    {
      throw new NotSupportedException();
    }

    private long m_offset;
    private long m_length;
    private long m_position;
  }
}
