using System;
using System.IO;

namespace Xceed.Compression
{
  /// <summary>
  /// The BWT method, as a stand-in of this library's own: the maker's format has no package and
  /// no published description. Each block of at most 64 KB is written as its length and the
  /// primary index of its Burrows-Wheeler transform (4 bytes each), then the transformed bytes,
  /// with no further coding. An entry written with it reads back here only; other zip tools
  /// can't read it.
  /// </summary>
  internal class BwtStream : BlockStream
  {
    public BwtStream( Stream inner, bool writing )
      : base( inner, 65536 )
    {
      m_writing = writing;
      if( !writing )
        m_reader = new BinaryReader( inner );
    }

    public override bool CanRead
    {
      get { return !m_writing; }
    }

    public override bool CanWrite
    {
      get { return m_writing; }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      if( m_blockPosition == m_blockLength )
      {
        byte[] lengthBytes = m_reader.ReadBytes( 4 );
        if( lengthBytes.Length < 4 )
          return 0;

        m_blockLength = BitConverter.ToInt32( lengthBytes, 0 );
        int primaryIndex = m_reader.ReadInt32();
        byte[] transformed = m_reader.ReadBytes( m_blockLength );

        if( transformed.Length != m_blockLength || m_blockLength > m_block.Length || primaryIndex < 0 || primaryIndex >= Math.Max( 1, m_blockLength ) )
          throw new CompressionException( "The BWT data is invalid.", null );

        BwtStream.Inverse( transformed, primaryIndex, m_block );
        m_blockPosition = 0;
      }

      int length = Math.Min( count, m_blockLength - m_blockPosition );
      Array.Copy( m_block, m_blockPosition, buffer, offset, length );
      m_blockPosition += length;
      return length;
    }

    protected override void WriteBlock( bool final )
    {
      int n = m_blockLength;
      if( n == 0 )
        return;

      int[] rotations = BwtStream.SortRotations( m_block, n );
      byte[] output = new byte[ n ];
      int primaryIndex = 0;

      for( int i = 0; i < n; i++ )
      {
        if( rotations[ i ] == 0 )
          primaryIndex = i;

        output[ i ] = m_block[ ( rotations[ i ] + n - 1 ) % n ];
      }

      BinaryWriter writer = new BinaryWriter( this.InnerStream );
      writer.Write( n );
      writer.Write( primaryIndex );
      writer.Write( output );
      writer.Flush();

      m_blockLength = 0;
    }

    /// <summary>
    /// The start of each rotation of the block, in sorted order, by doubling the length of the
    /// sorted prefixes.
    /// </summary>
    private static int[] SortRotations( byte[] block, int n )
    {
      int[] rotations = new int[ n ];
      int[] rank = new int[ n ];
      int[] newRank = new int[ n ];

      for( int i = 0; i < n; i++ )
      {
        rotations[ i ] = i;
        rank[ i ] = block[ i ];
      }

      for( int k = 1; n > 0; k <<= 1 )
      {
        Comparison<int> compare = delegate( int a, int b )
        {
          int result = rank[ a ].CompareTo( rank[ b ] );
          return ( result != 0 ) ? result : rank[ ( a + k ) % n ].CompareTo( rank[ ( b + k ) % n ] );
        };

        Array.Sort( rotations, compare );

        newRank[ rotations[ 0 ] ] = 0;
        for( int i = 1; i < n; i++ )
          newRank[ rotations[ i ] ] = newRank[ rotations[ i - 1 ] ] + ( ( compare( rotations[ i - 1 ], rotations[ i ] ) < 0 ) ? 1 : 0 );

        int[] swap = rank;
        rank = newRank;
        newRank = swap;

        if( rank[ rotations[ n - 1 ] ] == n - 1 || k >= n )
          break;
      }

      return rotations;
    }

    /// <summary>
    /// Rebuilds the block from the last column of its sorted rotations and the row of the block.
    /// </summary>
    private static void Inverse( byte[] lastColumn, int primaryIndex, byte[] block )
    {
      int n = lastColumn.Length;
      int[] start = new int[ 256 ];
      int[] next = new int[ n ];

      foreach( byte value in lastColumn )
        start[ value ]++;

      for( int value = 0, total = 0; value < 256; value++ )
      {
        int count = start[ value ];
        start[ value ] = total;
        total += count;
      }

      for( int i = 0; i < n; i++ )
        next[ start[ lastColumn[ i ] ]++ ] = i;

      int row = primaryIndex;
      for( int i = 0; i < n; i++ )
      {
        row = next[ row ];
        block[ i ] = lastColumn[ row ];
      }
    }

    private bool m_writing;
    private BinaryReader m_reader;
    private int m_blockPosition;
  }
}
