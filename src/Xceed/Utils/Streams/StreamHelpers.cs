using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  internal delegate void StreamCopyProgress( long bytesWritten );

  /// <summary>
  /// Copies bytes between streams; a count of -1 copies up to the end of the source.
  /// </summary>
  internal static class StreamCopy
  {
    public static long Copy( Stream source, Stream dest, long count )
    {
      return StreamCopy.Copy( source, dest, count, 65536, null );
    }

    public static long Copy( Stream source, Stream dest, long count, int bufferSize )
    {
      return StreamCopy.Copy( source, dest, count, bufferSize, null );
    }

    public static long Copy( Stream source, Stream dest, long count, int bufferSize, StreamCopyProgress progress )
    {
      byte[] buffer = new byte[ bufferSize ];
      long copied = 0;

      while( count < 0 || copied < count )
      {
        int read = source.Read( buffer, 0, ( count < 0 ) ? bufferSize : ( int )Math.Min( bufferSize, count - copied ) );
        if( read == 0 )
        {
          if( count < 0 )
            break;

          throw new EndOfStreamException( "The source ended before all its bytes were copied." );
        }

        dest.Write( buffer, 0, read );
        copied += read;

        if( progress != null )
          progress( read );
      }

      return copied;
    }
  }

  /// <summary>
  /// Finds a stream of a given kind in a chain of wrapping streams.
  /// </summary>
  internal static class StreamExtensions
  {
    public static T Find<T>( this Stream stream ) where T : class
    {
      while( stream != null )
      {
        T found = stream as T;
        if( found != null )
          return found;

        PassThroughStream wrapper = stream as PassThroughStream;
        stream = ( wrapper == null ) ? null : wrapper.InnerStream;
      }

      return null;
    }
  }

  /// <summary>
  /// The raw stream of a formatted compressed stream. Reading keeps back the last
  /// ReservedFooter bytes, so that what reads the body never gets them, and GetFooter hands
  /// them over once the body is read; a stream that keeps back a footer is read, not written.
  /// Closing it closes the raw stream unless it is Transient.
  /// </summary>
  internal class HeaderFooterStream : PassThroughStream
  {
    public HeaderFooterStream( Stream inner )
      : base( inner )
    {
      this.Transient = false;
    }

    public int ReservedFooter
    {
      get { return m_reservedFooter; }
      set { m_reservedFooter = value; }
    }

    public override bool CanWrite
    {
      get { return ( m_reservedFooter == 0 ) && base.CanWrite; }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( m_pending.Length < count + m_reservedFooter )
        Array.Resize( ref m_pending, count + m_reservedFooter );

      this.Fill( count + m_reservedFooter );

      int available = Math.Min( count, Math.Max( 0, m_pendingCount - m_reservedFooter ) );
      Array.Copy( m_pending, 0, buffer, offset, available );
      Array.Copy( m_pending, available, m_pending, 0, m_pendingCount - available );
      m_pendingCount -= available;

      return available;
    }

    /// <summary>
    /// Copies the footer, the last bytes of the raw stream, and returns its size.
    /// </summary>
    public int GetFooter( byte[] buffer, int index )
    {
      // What the body left unread comes before the footer.
      do
      {
        if( m_pending.Length < m_pendingCount + 4096 )
          Array.Resize( ref m_pending, m_pendingCount + 4096 );
      }
      while( this.Fill( m_pending.Length ) );

      int footerSize = Math.Min( m_reservedFooter, m_pendingCount );
      Array.Copy( m_pending, m_pendingCount - footerSize, buffer, index, footerSize );
      m_pendingCount = 0;

      return footerSize;
    }

    // Reads until the pending bytes reach the size or the raw stream ends; false at its end.
    private bool Fill( int size )
    {
      while( m_pendingCount < size )
      {
        int read = this.InnerStream.Read( m_pending, m_pendingCount, size - m_pendingCount );
        if( read == 0 )
          return false;

        m_pendingCount += read;
      }

      return true;
    }

    private int m_reservedFooter;
    private byte[] m_pending = new byte[ 0 ];
    private int m_pendingCount;
  }
}
