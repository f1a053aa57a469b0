using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  internal delegate void StreamCopyProgress( long bytesWritten );

  /// <summary>
  /// Copies between streams while an archive is rewritten, which is not supported yet.
  /// </summary>
  internal static class StreamCopy
  {
    public static long Copy( Stream source, Stream dest, long count )
    {
      throw new NotSupportedException( "Changing archives is not supported yet." );
    }

    public static long Copy( Stream source, Stream dest, long count, int bufferSize )
    {
      throw new NotSupportedException( "Changing archives is not supported yet." );
    }

    public static long Copy( Stream source, Stream dest, long count, int bufferSize, StreamCopyProgress progress )
    {
      throw new NotSupportedException( "Changing archives is not supported yet." );
    }
  }

  /// <summary>
  /// Finds a stream of a given kind in a chain of wrapping streams, as writing archives needs;
  /// not supported yet.
  /// </summary>
  internal static class cc
  {
    public static T Find<T>( this Stream stream ) where T : class
    {
      throw new NotSupportedException( "Writing archives is not supported yet." );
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
