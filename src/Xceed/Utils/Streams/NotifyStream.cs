/*
 * Wraps a stream so that each Write goes to the inner stream and is then reported through
 * WritingToStream with the caller's buffer, offset and count, and so that the first disposal
 * raises ClosingStream. Both events carry the userData given to the constructor, so one handler
 * can tell several streams apart. Transient is set false, so closing this stream also closes the
 * inner one unless a caller sets it back.
 */
using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  internal class NotifyStreamArgs : EventArgs
  {
    public NotifyStreamArgs( object userData )
    {
      m_userData = userData;
    }

    public object UserData
    {
      get { return m_userData; }
    }

    private object m_userData;
  }

  /// <summary>
  /// The bytes written through a NotifyStream.
  /// </summary>
  internal class DataNotifyStreamArgs : NotifyStreamArgs
  {
    public DataNotifyStreamArgs( object userData, byte[] buffer, int offset, int count )
      : base( userData )
    {
      // The caller's array is kept, not copied, so a handler should read it during the event.
      m_buffer = buffer;
      m_offset = offset;
      m_count = count;
    }

    public byte[] Buffer
    {
      get { return m_buffer; }
    }

    public int Offset
    {
      get { return m_offset; }
    }

    public int Count
    {
      get { return m_count; }
    }

    private byte[] m_buffer;
    private int m_offset;
    private int m_count;
  }

  internal delegate void NotifyStreamClosingEventHandler( object sender, NotifyStreamArgs args );

  internal delegate void WritingToStreamEventHandler( object sender, DataNotifyStreamArgs args );

  /// <summary>
  /// Passes the data through and tells its owner of each write and of its closing, once, with
  /// the user data it was made with.
  /// </summary>
  internal class NotifyStream : PassThroughStream
  {
    public NotifyStream( Stream inner, object userData )
      : base( inner )
    {
      m_userData = userData;
      this.Transient = false;
    }

    public event NotifyStreamClosingEventHandler ClosingStream;

    public event WritingToStreamEventHandler WritingToStream;

    public override void Write( byte[] buffer, int offset, int count )
    {
      // The event follows the inner write, so a write that throws raises no event.
      base.Write( buffer, offset, count );

      if( this.WritingToStream != null )
        this.WritingToStream( this, new DataNotifyStreamArgs( m_userData, buffer, offset, count ) );
    }

    protected override void Dispose( bool disposing )
    {
      // Taken before base.Dispose sets IsClosed, so only the first disposing call raises
      // ClosingStream, and it does so after the base has run.
      bool closing = disposing && !this.IsClosed;

      base.Dispose( disposing );

      if( closing && this.ClosingStream != null )
        this.ClosingStream( this, new NotifyStreamArgs( m_userData ) );
    }

    private object m_userData;
  }
}
