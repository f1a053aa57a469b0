using System;
using System.IO;

namespace Xceed.Utils.Streams
{
  /// <summary>
  /// Finds a 4-byte little-endian signature backward from the stream's position, and leaves the
  /// stream just after the signature found.
  /// </summary>
  internal class StreamSearcher
  {
    public StreamSearcher( Stream stream )
    {
      if( stream == null )
        throw new ArgumentNullException( "stream" );

      m_stream = stream;
      m_lastMatch = -1;
    }

    public bool ReverseFind( int signature )
    {
      return this.ReverseFind( signature, m_stream.Position );
    }

    /// <summary>
    /// With fromLastMatch, the search goes on backward from the signature found before.
    /// </summary>
    public bool ReverseFind( int signature, bool fromLastMatch )
    {
      if( fromLastMatch && m_lastMatch >= 0 )
        return this.ReverseFind( signature, m_lastMatch );

      return this.ReverseFind( signature );
    }

    private bool ReverseFind( int signature, long end )
    {
      byte[] pattern = BitConverter.GetBytes( signature );
      byte[] buffer = new byte[ 4096 + 3 ];

      while( end >= 4 )
      {
        long start = Math.Max( 0, end - buffer.Length );
        int length = ( int )( end - start );

        m_stream.Seek( start, SeekOrigin.Begin );
        int read = 0;
        while( read < length )
        {
          int count = m_stream.Read( buffer, read, length - read );
          if( count == 0 )
            throw new EndOfStreamException();
          read += count;
        }

        for( int i = length - 4; i >= 0; i-- )
        {
          if( buffer[ i ] == pattern[ 0 ] && buffer[ i + 1 ] == pattern[ 1 ]
            && buffer[ i + 2 ] == pattern[ 2 ] && buffer[ i + 3 ] == pattern[ 3 ] )
          {
            m_lastMatch = start + i;
            m_stream.Seek( m_lastMatch + 4, SeekOrigin.Begin );
            return true;
          }
        }

        // The last 3 bytes are read again, in case the signature spans two blocks.
        end = start + 3;
        if( start == 0 )
          break;
      }

      return false;
    }

    private Stream m_stream;
    private long m_lastMatch;
  }
}
