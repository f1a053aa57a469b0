using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  /// <summary>
  /// The traditional zip encryption. Decrypting needs a password, which the archives here never
  /// get; it is not supported yet.
  /// </summary>
  internal class ZipCryptoStream : PassThroughStream
  {
    public ZipCryptoStream( Stream inner, string password, long crcOrTime, bool encrypt )
      : base( inner )
    {
      throw new NotSupportedException( "Encrypted entries are not supported yet." );
    }

    public ZipCryptoStream( Stream inner, string password, uint dosTime, bool encrypt, bool writeHeader )
      : base( inner )
    {
      throw new NotSupportedException( "Encrypted entries are not supported yet." );
    }
  }

  /// <summary>
  /// The WinZip AES encryption; not supported yet.
  /// </summary>
  internal class AesEncryptionStream : PassThroughStream
  {
    public AesEncryptionStream( Stream inner, string password, int strength, bool encrypt )
      : base( inner )
    {
      throw new NotSupportedException( "Encrypted entries are not supported yet." );
    }
  }

  internal delegate void ChangedEventHandler( object sender, EventArgs e );

  internal interface INotifyChanges
  {
    event ChangedEventHandler Changed;
  }
}
