using System;
using System.IO;
using System.Security.Cryptography;
using Xceed.Compression;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  /// <summary>
  /// The traditional zip encryption: three keys made from the password encrypt each byte, and
  /// a 12-byte header, whose last byte is the high byte of the CRC or of the DOS time, checks
  /// the password.
  /// </summary>
  internal class ZipCryptoStream : PassThroughStream
  {
    #region Constructors

    /// <summary>
    /// The check byte is the high byte of crcOrTime, the upper half of the CRC or the DOS time.
    /// Decrypting reads the header at once; a wrong password throws PasswordValidationException.
    /// </summary>
    public ZipCryptoStream( Stream inner, string password, long crcOrTime, bool encrypt )
      : this( inner, password, ( uint )crcOrTime, encrypt, true )
    {
    }

    public ZipCryptoStream( Stream inner, string password, uint dosTime, bool encrypt, bool writeHeader )
      : base( inner )
    {
      this.Transient = false;

      foreach( byte passwordByte in Xceed.Utils.Strings.Encoding.OEMEncoding.GetBytes( password ) )
        this.UpdateKeys( passwordByte );

      byte checkByte = ( byte )( dosTime >> 8 );
      byte[] header = new byte[ 12 ];

      if( encrypt )
      {
        if( writeHeader )
        {
          new Random().NextBytes( header );
          header[ 11 ] = checkByte;
          this.Write( header, 0, 12 );
        }
      }
      else
      {
        header = new BinaryReader( inner ).ReadBytes( 12 );
        if( header.Length != 12 )
          throw new PasswordValidationException();

        this.Decrypt( header, 0, 12 );
        if( header[ 11 ] != checkByte )
          throw new PasswordValidationException();
      }
    }

    #endregion

    #region Stream implementation

    public override bool CanSeek
    {
      get { return false; }
    }

    public override int Read( byte[] buffer, int offset, int count )
    {
      int read = base.Read( buffer, offset, count );
      this.Decrypt( buffer, offset, read );
      return read;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      byte[] encrypted = new byte[ count ];

      for( int i = 0; i < count; i++ )
      {
        byte plain = buffer[ offset + i ];
        encrypted[ i ] = ( byte )( plain ^ this.KeyStreamByte );
        this.UpdateKeys( plain );
      }

      base.Write( encrypted, 0, count );
    }

    #endregion

    #region Private methods

    private void Decrypt( byte[] buffer, int offset, int count )
    {
      for( int i = offset; i < offset + count; i++ )
      {
        buffer[ i ] = ( byte )( buffer[ i ] ^ this.KeyStreamByte );
        this.UpdateKeys( buffer[ i ] );
      }
    }

    private byte KeyStreamByte
    {
      get
      {
        uint temp = ( m_key2 | 2 ) & 0xFFFF;
        return ( byte )( ( temp * ( temp ^ 1 ) ) >> 8 );
      }
    }

    private void UpdateKeys( byte plain )
    {
      m_key0 = this.Crc32( m_key0, plain );
      m_key1 = unchecked( ( m_key1 + ( m_key0 & 0xFF ) ) * 134775813 + 1 );
      m_key2 = this.Crc32( m_key2, ( byte )( m_key1 >> 24 ) );
    }

    // One step of the CRC-32 register, without its pre- and post-conditioning.
    private uint Crc32( uint crc, byte value )
    {
      m_oneByte[ 0 ] = value;
      return ~Crc32Stream.CalculateCrc32( m_oneByte, 0, 1, ~crc );
    }

    #endregion

    #region Private fields

    private byte[] m_oneByte = new byte[ 1 ];
    private uint m_key0 = 0x12345678;
    private uint m_key1 = 0x23456789;
    private uint m_key2 = 0x34567890;

    #endregion
  }

  /// <summary>
  /// The WinZip AES encryption: a salt, then a 2-byte password verifier, the data encrypted
  /// with AES in counter mode, and the first 10 bytes of its HMAC-SHA1. The keys and the
  /// verifier come from the password with PBKDF2-HMAC-SHA1, 1000 iterations.
  /// </summary>
  internal class AesEncryptionStream : PassThroughStream
  {
    #region Constructors

    /// <summary>
    /// The strength is the key's length in bits: 128, 192 or 256. Decrypting reads the salt
    /// and the verifier at once; a wrong password throws InvalidDecryptionPasswordException.
    /// </summary>
    public AesEncryptionStream( Stream inner, string password, int strength, bool encrypt )
      : base( inner )
    {
      this.Transient = false;
      m_encrypt = encrypt;

      int keyLength = strength / 8;
      byte[] salt = new byte[ keyLength / 2 ];
      byte[] verifier = new byte[ 2 ];

      if( encrypt )
      {
        RandomNumberGenerator.Create().GetBytes( salt );
      }
      else
      {
        BinaryReader reader = new BinaryReader( inner );
        salt = reader.ReadBytes( salt.Length );
        verifier = reader.ReadBytes( 2 );

        if( verifier.Length != 2 )
          throw new InvalidDecryptionPasswordException( "The encrypted data is too short." );
      }

      Rfc2898DeriveBytes keys = new Rfc2898DeriveBytes( password, salt, 1000 );
      byte[] aesKey = keys.GetBytes( keyLength );
      byte[] macKey = keys.GetBytes( keyLength );
      byte[] expectedVerifier = keys.GetBytes( 2 );

      if( encrypt )
      {
        base.Write( salt, 0, salt.Length );
        base.Write( expectedVerifier, 0, 2 );
      }
      else if( verifier[ 0 ] != expectedVerifier[ 0 ] || verifier[ 1 ] != expectedVerifier[ 1 ] )
      {
        throw new InvalidDecryptionPasswordException( "The decryption password is invalid." );
      }

      Aes aes = Aes.Create();
      aes.Mode = CipherMode.ECB;
      aes.Padding = PaddingMode.None;
      m_aes = aes.CreateEncryptor( aesKey, null );
      m_mac = new HMACSHA1( macKey );
    }

    #endregion

    #region Stream implementation

    public override bool CanSeek
    {
      get { return false; }
    }

    /// <summary>
    /// The last 10 bytes of the inner stream are the authentication code: they are held back,
    /// and checked once the data ends.
    /// </summary>
    public override int Read( byte[] buffer, int offset, int count )
    {
      if( m_pending.Length < count + AuthenticationCodeLength )
        Array.Resize( ref m_pending, count + AuthenticationCodeLength );

      while( !m_endOfData && m_pendingCount < count + AuthenticationCodeLength )
      {
        int read = base.Read( m_pending, m_pendingCount, count + AuthenticationCodeLength - m_pendingCount );
        if( read == 0 )
          m_endOfData = true;

        m_pendingCount += read;
      }

      int available = Math.Min( count, Math.Max( 0, m_pendingCount - AuthenticationCodeLength ) );

      Array.Copy( m_pending, 0, buffer, offset, available );
      Array.Copy( m_pending, available, m_pending, 0, m_pendingCount - available );
      m_pendingCount -= available;

      m_mac.TransformBlock( buffer, offset, available, null, 0 );
      this.Transform( buffer, offset, available );

      if( m_endOfData && available == 0 )
        this.CheckAuthenticationCode();

      return available;
    }

    public override void Write( byte[] buffer, int offset, int count )
    {
      byte[] encrypted = new byte[ count ];
      Array.Copy( buffer, offset, encrypted, 0, count );

      this.Transform( encrypted, 0, count );
      m_mac.TransformBlock( encrypted, 0, count, null, 0 );

      base.Write( encrypted, 0, count );
    }

    protected override void Dispose( bool disposing )
    {
      if( disposing && m_encrypt && !this.IsClosed )
      {
        m_mac.TransformFinalBlock( new byte[ 0 ], 0, 0 );
        base.Write( m_mac.Hash, 0, AuthenticationCodeLength );
      }

      base.Dispose( disposing );
    }

    #endregion

    #region Private methods

    // AES in counter mode: the counter starts at 1 and counts in little-endian order.
    private void Transform( byte[] buffer, int offset, int count )
    {
      for( int i = offset; i < offset + count; i++ )
      {
        if( m_keyStreamIndex == 16 )
        {
          for( int position = 0; position < 16 && ++m_counter[ position ] == 0; position++ )
          {
          }

          m_aes.TransformBlock( m_counter, 0, 16, m_keyStream, 0 );
          m_keyStreamIndex = 0;
        }

        buffer[ i ] ^= m_keyStream[ m_keyStreamIndex++ ];
      }
    }

    private void CheckAuthenticationCode()
    {
      if( m_authenticated )
        return;

      m_mac.TransformFinalBlock( new byte[ 0 ], 0, 0 );

      for( int i = 0; i < AuthenticationCodeLength; i++ )
      {
        if( m_pendingCount != AuthenticationCodeLength || m_pending[ i ] != m_mac.Hash[ i ] )
          throw new IOException( "The authentication code of the encrypted data does not match." );
      }

      m_authenticated = true;
    }

    #endregion

    #region Private fields

    private const int AuthenticationCodeLength = 10;

    private bool m_encrypt;
    private ICryptoTransform m_aes;
    private HMACSHA1 m_mac;
    private byte[] m_counter = new byte[ 16 ];
    private byte[] m_keyStream = new byte[ 16 ];
    private int m_keyStreamIndex = 16;

    private byte[] m_pending = new byte[ 0 ];
    private int m_pendingCount;
    private bool m_endOfData;
    private bool m_authenticated;

    #endregion
  }

  internal delegate void ChangedEventHandler( object sender, EventArgs e );

  internal interface INotifyChanges
  {
    event ChangedEventHandler Changed;
  }
}
