/*
 * Keeps a running CRC-32, using the zip polynomial, of every byte that passes through on both Read
 * and Write, with a 256-entry table built once. When an expected checksum is given, Read compares
 * the two once it reaches the end of the data.
 */
using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Compression
{
  /// <summary>
  /// Passes the data through and computes its CRC-32 on the way. Given the expected value, a
  /// read that reaches the end of the data with another checksum fails with an IOException.
  /// </summary>
  internal class Crc32Stream : PassThroughStream
  {
    #region Constructors

    public Crc32Stream( Stream inner, ChecksumType type )
      : base( inner )
    {
      this.Transient = false;
    }

    public Crc32Stream( Stream inner, ChecksumType type, int expectedChecksum )
      : this( inner, type )
    {
      m_verify = true;
      m_expectedChecksum = expectedChecksum;
    }

    #endregion

    public int Checksum
    {
      // Unchecked, so that a CRC above int.MaxValue, such as 0xCBF43926, becomes a negative int
      // that matches the signed value given to the constructor.
      get { return unchecked( ( int )m_crc ); }
    }

    #region Static methods

    /// <summary>
    /// Continues the CRC-32 of earlier data with the given bytes; 0 starts a new one.
    /// </summary>
    public static uint CalculateCrc32( byte[] buffer, int offset, int count, uint previousCrc )
    {
      // Inverting on entry and on exit makes calls chain: 0 starts the register at 0xFFFFFFFF, and
      // passing one call's result into the next gives the same CRC as one call over all the bytes;
      // "123456789" gives 0xCBF43926.
      uint crc = ~previousCrc;

      for( int i = offset; i < offset + count; i++ )
        crc = mg_table[ ( crc ^ buffer[ i ] ) & 0xFF ] ^ ( crc >> 8 );

      return ~crc;
    }

    public static int CalculateCrc32( byte[] buffer, int offset, int count, int previousCrc )
    {
      return unchecked( ( int )CalculateCrc32( buffer, offset, count, ( uint )previousCrc ) );
    }

    private static uint[] BuildTable()
    {
      uint[] table = new uint[ 256 ];

      for( uint n = 0; n < 256; n++ )
      {
        uint c = n;
        // Eight shifts with the reflected polynomial 0xEDB88320 give the CRC of the single byte n,
        // so CalculateCrc32 handles a whole byte per table lookup.
        for( int k = 0; k < 8; k++ )
          c = ( ( c & 1 ) != 0 ) ? ( 0xEDB88320 ^ ( c >> 1 ) ) : ( c >> 1 );

        table[ n ] = c;
      }

      return table;
    }

    private static uint[] mg_table = BuildTable();

    #endregion

    #region Stream implementation

    public override bool CanSeek
    {
      get { return false; }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = base.Read( buffer, offset, count );

      m_crc = CalculateCrc32( buffer, offset, read, m_crc );

      // A read of 0 bytes when some were asked for marks the end of the data; a zero-count call is
      // skipped so that it cannot report a false mismatch.
      if( read == 0 && count > 0 && m_verify && this.Checksum != m_expectedChecksum )
        throw new IOException( "The CRC-32 of the data does not match the one stored in the zip file." );

      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      m_crc = CalculateCrc32( buffer, offset, count, m_crc );
      base.Write( buffer, offset, count );
    }

    public override long Seek( long offset, SeekOrigin origin )
    {
      throw new NotSupportedException();
    }

    #endregion

    #region Private fields

    private uint m_crc;
    private bool m_verify;
    private int m_expectedChecksum;

    #endregion
  }
}
