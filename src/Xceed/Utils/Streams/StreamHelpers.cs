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
  internal static class cc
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
  /// Keeps back the footer of a formatted compressed stream; the formatted streams are not
  /// supported yet.
  /// </summary>
  internal class HeaderFooterStream : PassThroughStream
  {
    public HeaderFooterStream( Stream inner )
      : base( inner )
    {
      throw new NotSupportedException( "Formatted compressed streams are not supported yet." );
    }

    public int ReservedFooter
    {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
    }

    public int GetFooter( byte[] buffer, int index )
    {
      throw new NotSupportedException();
    }
  }
}
