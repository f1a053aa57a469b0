using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xceed.Compression;

namespace Xceed.Zip
{
  /// <summary>
  /// One extra field of an entry's header: its tag, then its data, which Read takes into the
  /// entry's properties. Volatile fields are made again from the properties at each write, so
  /// they are not kept when read.
  /// </summary>
  internal abstract class ExtraHeader
  {
    public abstract short Signature { get; }

    public virtual bool Volatile
    {
      get { return false; }
    }

    public abstract ExtraHeader CreateInstance( ItemHeader header );

    public abstract void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader );

    /// <summary>
    /// Writes the tag, the size and the data, or nothing when the field has nothing to say.
    /// </summary>
    public abstract void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader );

    internal void WriteField( BinaryWriter writer, byte[] data )
    {
      writer.Write( this.Signature );
      writer.Write( checked( ( ushort )data.Length ) );
      writer.Write( data );
    }

    protected static void CheckSize( int size, int needed )
    {
      if( size < needed )
        throw new InvalidZipStructureException( "An extra header is too short.", null );
    }
  }

  internal class ExtraHeaderList : List<ExtraHeader>
  {
    /// <summary>
    /// The header with the tag, or null.
    /// </summary>
    public ExtraHeader Find( short signature )
    {
      foreach( ExtraHeader header in this )
      {
        if( header.Signature == signature )
          return header;
      }

      return null;
    }
  }

  /// <summary>
  /// A field this library does not know: its bytes are kept as they are.
  /// </summary>
  internal class UnknownExtraHeader : ExtraHeader
  {
    public UnknownExtraHeader( short signature )
    {
      m_signature = signature;
    }

    public override short Signature
    {
      get { return m_signature; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new UnknownExtraHeader( m_signature );
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      m_data = new byte[ size ];
      Array.Copy( buffer, offset, m_data, 0, size );
    }

    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      this.WriteField( writer, m_data );
    }

    private short m_signature;
    private byte[] m_data;
  }

  /// <summary>
  /// 0x0001, Zip64: the 64-bit sizes and offset of an entry whose 32-bit fields are full.
  /// </summary>
  internal class Zip64ExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return 0x0001; }
    }

    public override bool Volatile
    {
      get { return true; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new Zip64ExtraHeader();
    }

    /// <summary>
    /// A value is there only when its 32-bit field is full, in the order uncompressed size,
    /// compressed size, local header offset, disk.
    /// </summary>
    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      int end = offset + size;
      header.HasZip64ExtraHeader = true;

      if( !fromCentralHeader && !header.Streaming )
        return;

      if( header.UncompressedSize == 0xFFFFFFFF && offset + 8 <= end )
      {
        header.UncompressedSize = BitConverter.ToInt64( buffer, offset );
        offset += 8;
      }

      if( header.CompressedSize == 0xFFFFFFFF && offset + 8 <= end )
      {
        header.CompressedSize = BitConverter.ToInt64( buffer, offset );
        offset += 8;
      }

      if( fromCentralHeader && header.LocalHeaderOffset == 0xFFFFFFFF && offset + 8 <= end )
      {
        header.LocalHeaderOffset = BitConverter.ToInt64( buffer, offset );
        offset += 8;
      }

      if( fromCentralHeader && header.LocalHeaderDisk == 0xFFFF && offset + 4 <= end )
        header.LocalHeaderDisk = BitConverter.ToUInt32( buffer, offset );
    }

    /// <summary>
    /// The values whose 32-bit fields are full, in the order they are read; a local header
    /// holds both sizes, and so does that of a streamed entry, whose descriptor has 64-bit sizes.
    /// </summary>
    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      bool bigSizes = ( header.UncompressedSize >= 0xFFFFFFFF ) || ( header.CompressedSize >= 0xFFFFFFFF );
      BinaryWriter data = new BinaryWriter( new MemoryStream() );

      if( forCentralHeader )
      {
        if( header.UncompressedSize >= 0xFFFFFFFF )
          data.Write( header.UncompressedSize );
        if( header.CompressedSize >= 0xFFFFFFFF )
          data.Write( header.CompressedSize );
        if( header.LocalHeaderOffset >= 0xFFFFFFFF )
          data.Write( header.LocalHeaderOffset );
        if( header.LocalHeaderDisk >= 0xFFFF )
          data.Write( header.LocalHeaderDisk );
      }
      else if( bigSizes || header.Streaming )
      {
        data.Write( header.UncompressedSize );
        data.Write( header.CompressedSize );
      }

      if( data.BaseStream.Length > 0 )
      {
        header.HasZip64ExtraHeader = true;
        this.WriteField( writer, ( ( MemoryStream )data.BaseStream ).ToArray() );
      }
    }
  }

  /// <summary>
  /// 0x000A, NTFS: the last write, last access and creation times, as Windows file times.
  /// </summary>
  internal class FileTimesExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return 0x000A; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new FileTimesExtraHeader();
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      int end = offset + size;

      // Four reserved bytes, then attributes of tag, size and data; tag 1 holds the times.
      for( int position = offset + 4; position + 4 <= end; )
      {
        short tag = BitConverter.ToInt16( buffer, position );
        int length = BitConverter.ToUInt16( buffer, position + 2 );
        position += 4;

        if( tag == 1 && length >= 24 && position + 24 <= end )
        {
          header.LastModifiedDateTime = DateTime.FromFileTime( BitConverter.ToInt64( buffer, position ) );
          header.LastAccessedDateTime = DateTime.FromFileTime( BitConverter.ToInt64( buffer, position + 8 ) );
          header.CreationDateTime = DateTime.FromFileTime( BitConverter.ToInt64( buffer, position + 16 ) );
        }

        position += length;
      }
    }

    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      DateTime lastWrite = header.LastModifiedDateTime;
      if( lastWrite.Year < 1601 )
        return;

      BinaryWriter data = new BinaryWriter( new MemoryStream() );
      data.Write( 0 );
      data.Write( ( short )1 );
      data.Write( ( ushort )24 );
      data.Write( lastWrite.ToFileTime() );
      data.Write( ( header.LastAccessedDateTime.Year < 1601 ) ? lastWrite.ToFileTime() : header.LastAccessedDateTime.ToFileTime() );
      data.Write( ( header.CreationDateTime.Year < 1601 ) ? lastWrite.ToFileTime() : header.CreationDateTime.ToFileTime() );

      this.WriteField( writer, ( ( MemoryStream )data.BaseStream ).ToArray() );
    }
  }

  /// <summary>
  /// 0x5455, extended timestamp: a flags byte, then the last write, last access and creation
  /// times that the flags announce, in seconds since 1970 UTC. The central header holds only the
  /// last write time.
  /// </summary>
  internal class ExtendedTimeStampExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return 0x5455; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new ExtendedTimeStampExtraHeader();
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      CheckSize( size, 1 );

      int end = offset + size;
      byte flags = buffer[ offset ];
      m_flags = flags;
      int position = offset + 1;

      if( ( flags & 1 ) != 0 && position + 4 <= end )
      {
        header.LastModifiedDateTime = ExtendedTimeStampExtraHeader.ToDateTime( buffer, position );
        position += 4;
      }

      if( ( flags & 2 ) != 0 && position + 4 <= end )
      {
        header.LastAccessedDateTime = ExtendedTimeStampExtraHeader.ToDateTime( buffer, position );
        position += 4;
      }

      if( ( flags & 4 ) != 0 && position + 4 <= end )
        header.CreationDateTime = ExtendedTimeStampExtraHeader.ToDateTime( buffer, position );
    }

    private static DateTime ToDateTime( byte[] buffer, int position )
    {
      return mg_unixEpoch.AddSeconds( BitConverter.ToInt32( buffer, position ) ).ToLocalTime();
    }

    /// <summary>
    /// The times that were read, from the entry's properties.
    /// </summary>
    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      byte flags = m_flags;
      if( header.LastModifiedDateTime.Year < 1970 )
        flags &= 0xFE;
      if( header.LastAccessedDateTime.Year < 1970 )
        flags &= 0xFD;
      if( header.CreationDateTime.Year < 1970 )
        flags &= 0xFB;

      BinaryWriter data = new BinaryWriter( new MemoryStream() );
      data.Write( flags );

      if( ( flags & 1 ) != 0 )
        data.Write( ExtendedTimeStampExtraHeader.ToSeconds( header.LastModifiedDateTime ) );

      if( !forCentralHeader && ( flags & 2 ) != 0 )
        data.Write( ExtendedTimeStampExtraHeader.ToSeconds( header.LastAccessedDateTime ) );

      if( !forCentralHeader && ( flags & 4 ) != 0 )
        data.Write( ExtendedTimeStampExtraHeader.ToSeconds( header.CreationDateTime ) );

      this.WriteField( writer, ( ( MemoryStream )data.BaseStream ).ToArray() );
    }

    private static int ToSeconds( DateTime value )
    {
      return ( int )( value.ToUniversalTime() - mg_unixEpoch ).TotalSeconds;
    }

    // A field added to an entry tells all three times.
    private byte m_flags = 7;

    private static readonly DateTime mg_unixEpoch = new DateTime( 1970, 1, 1, 0, 0, 0, DateTimeKind.Utc );
  }

  /// <summary>
  /// 0x7075, Unicode path: a version byte, the CRC-32 of the name as the header stores it, then
  /// the name in UTF-8. The UTF-8 name is taken only while the stored name is unchanged.
  /// </summary>
  internal class UTF8FilenameExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return 0x7075; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new UTF8FilenameExtraHeader();
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      CheckSize( size, 5 );

      if( buffer[ offset ] != 1 || textData.RawFileName == null || !( fromCentralHeader || header.Streaming ) )
        return;

      uint crc = BitConverter.ToUInt32( buffer, offset + 1 );
      if( crc != Crc32Stream.CalculateCrc32( textData.RawFileName, 0, textData.RawFileName.Length, 0u ) )
        return;

      header.FileName = ItemHeader.FixFilename( Encoding.UTF8.GetString( buffer, offset + 5, size - 5 ) );
      header.IsFolder = header.FileName.EndsWith( Path.DirectorySeparatorChar.ToString() );
    }

    /// <summary>
    /// Written only when the header's own name does not hold the name in UTF-8.
    /// </summary>
    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      UTF8FilenameExtraHeader.WriteUnicodeText( this, writer, textData.FileNameArray, textData.RawFileName );
    }

    internal static void WriteUnicodeText( ExtraHeader extraHeader, BinaryWriter writer, char[] text, byte[] rawText )
    {
      if( text == null || rawText == null )
        return;

      if( Encoding.UTF8.GetString( rawText ) == new string( text ) )
        return;

      byte[] utf8 = Encoding.UTF8.GetBytes( text );

      BinaryWriter data = new BinaryWriter( new MemoryStream() );
      data.Write( ( byte )1 );
      data.Write( Crc32Stream.CalculateCrc32( rawText, 0, rawText.Length, 0u ) );
      data.Write( utf8 );

      extraHeader.WriteField( writer, ( ( MemoryStream )data.BaseStream ).ToArray() );
    }
  }

  /// <summary>
  /// 0x6375, Unicode comment: a version byte, the CRC-32 of the comment as the header stores
  /// it, then the comment in UTF-8. The header checks the CRC once it has read its comment.
  /// </summary>
  internal class UTF8CommentExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return 0x6375; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new UTF8CommentExtraHeader();
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      CheckSize( size, 5 );

      if( buffer[ offset ] != 1 )
        return;

      textData.FileCommentCrc32 = BitConverter.ToUInt32( buffer, offset + 1 );
      header.FileComment = Encoding.UTF8.GetString( buffer, offset + 5, size - 5 );
    }

    /// <summary>
    /// The comment is in the central header only.
    /// </summary>
    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      if( forCentralHeader )
        UTF8FilenameExtraHeader.WriteUnicodeText( this, writer, textData.FileCommentArray, textData.RawFileComment );
    }
  }

  /// <summary>
  /// 0x9901, WinZip AES: the vendor version, "AE", the key strength, and the real compression
  /// method of an entry encrypted with AES.
  /// </summary>
  internal class AesExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return unchecked( ( short )0x9901 ); }
    }

    public override bool Volatile
    {
      get { return true; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new AesExtraHeader();
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
      CheckSize( size, 7 );

      header.EncryptionMethod = EncryptionMethod.WinZipAes;
      header.EncryptionVendorVersion = BitConverter.ToInt16( buffer, offset );
      header.EncryptionStrength = 64 + 64 * buffer[ offset + 4 ];
      header.CompressionMethod = ( ZipCompressionMethod )BitConverter.ToUInt16( buffer, offset + 5 );
    }

    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
      if( !header.Encrypted || header.EncryptionMethod != EncryptionMethod.WinZipAes )
        return;

      BinaryWriter data = new BinaryWriter( new MemoryStream() );
      data.Write( header.EncryptionVendorVersion );
      data.Write( ( byte )'A' );
      data.Write( ( byte )'E' );
      data.Write( ( byte )( ( header.EncryptionStrength - 64 ) / 64 ) );
      data.Write( ( ushort )header.CompressionMethod );

      this.WriteField( writer, ( ( MemoryStream )data.BaseStream ).ToArray() );
    }
  }

  /// <summary>
  /// 0x554E, the Unicode header of this library's own writer, whose layout is not described
  /// anywhere: it is read and written as nothing, and the names go in the header and in the
  /// 0x7075 field.
  /// </summary>
  internal class UnicodeExtraHeader : ExtraHeader
  {
    public override short Signature
    {
      get { return 0x554E; }
    }

    public override ExtraHeader CreateInstance( ItemHeader header )
    {
      return new UnicodeExtraHeader();
    }

    public override void Read( ItemHeader header, ItemHeader.TransientData textData, byte[] buffer, int offset, int size, bool fromCentralHeader )
    {
    }

    public override void Write( ItemHeader header, ItemHeader.TransientData textData, BinaryWriter writer, bool forCentralHeader )
    {
    }
  }
}
