using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  /// <summary>
  /// Passes every call to the inner stream. Closing it leaves the inner stream open, unless
  /// Transient is set to false.
  /// </summary>
  internal class PassThroughStream : Stream
  {
    public PassThroughStream( Stream inner )
    {
      if( inner == null )
        throw new ArgumentNullException( "inner" );

      m_inner = inner;
      m_transient = true;
    }

    public Stream InnerStream
    {
      get { return m_inner; }
      protected set { m_inner = value; }
    }

    /// <summary>
    /// True leaves the inner stream open when this one is closed.
    /// </summary>
    public bool Transient
    {
      get { return m_transient; }
      set { m_transient = value; }
    }

    #region Stream implementation

    public override bool CanRead
    {
      get { return m_inner.CanRead; }
    }

    public override bool CanSeek
    {
      get { return m_inner.CanSeek; }
    }

    public override bool CanWrite
    {
      get { return m_inner.CanWrite; }
    }

    public override long Length
    {
      get { return m_inner.Length; }
    }

    public override long Position
    {
      get { return m_inner.Position; }
      set { m_inner.Position = value; }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      return m_inner.Read( buffer, offset, count );
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_inner.Write( buffer, offset, count );
    }

    public override void Flush()
    {
      m_inner.Flush();
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      return m_inner.Seek( offset, origin );
    }

    public override void SetLength( long value )
    {
      m_inner.SetLength( value );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && !m_closed )
      {
        m_closed = true;

        if( !m_transient )
          m_inner.Close();
      }

      base.Dispose( disposing );
    }

    #endregion

    protected bool IsClosed
    {
      get { return m_closed; }
    }

    private Stream m_inner;
    private bool m_transient;
    private bool m_closed;
  }

  /// <summary>
  /// Lets a reader or writer that closes its stream leave the underlying one open.
  /// </summary>
  internal class TransientStream : PassThroughStream
  {
    public TransientStream( Stream inner )
      : base( inner )
    {
    }
  }

  /// <summary>
  /// Counts the position of a stream that cannot seek, from a given start.
  /// </summary>
  internal class PositionedStream : PassThroughStream
  {
    public PositionedStream( Stream inner )
      : this( inner, 0 )
    {
    }

    public PositionedStream( Stream inner, long position )
      : base( inner )
    {
      m_position = position;
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override long Position
    {
      get { return m_position; }
      set { throw new NotSupportedException(); }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = base.Read( buffer, offset, count );
      m_position += read;
      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      base.Write( buffer, offset, count );
      m_position += count;
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }

    private long m_position;
  }

  /// <summary>
  /// Lets a stream that cannot seek move forward, by reading and dropping the bytes between.
  /// </summary>
  internal class ForwardSeekableStream : PositionedStream
  {
    public ForwardSeekableStream( Stream inner )
      : base( inner )
    {
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      if( origin == SeekOrigin.Current )
        offset += this.Position;
      else if( origin != SeekOrigin.Begin )
        throw new NotSupportedException( "A forward-only stream cannot seek from its end." );

      if( offset < this.Position )
        throw new NotSupportedException( "A forward-only stream cannot seek backward." );

      byte[] buffer = new byte[ 8192 ];
      while( this.Position < offset )
      {
        if( this.Read( buffer, 0, ( int )Math.Min( buffer.Length, offset - this.Position ) ) == 0 )
          throw new EndOfStreamException();
      }

      return this.Position;
    }
  }
}
