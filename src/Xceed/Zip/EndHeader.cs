/*
 * Holds the values of the zip end of central directory record: disk numbers, central header
 * counts, the central directory's size and offset, and the archive comment. Reading takes the
 * classic record through the reader constructor, then optionally the Zip64 locator and Zip64 end
 * record, which overwrite saturated fields with their wide values; the fields are sized for those
 * wide values. Writing builds each record in a MemoryStream and hands the bytes to WriteNoBreak as
 * one block, and Zip64Format tells whether the Zip64 records must also be written.
 */
using System;
using System.IO;
using Xceed.Utils.Streams;

namespace Xceed.Zip
{
  /// <summary>
  /// Record signatures, written as little-endian 32-bit values by BinaryWriter.
  /// </summary>
  internal static class ZipEndHeaders
  {
    public const int EndHeaderSignature = 0x06054b50;
    public const int Zip64EndLocatorSignature = 0x07064b50;
    public const int Zip64EndHeaderSignature = 0x06064b50;
  }

  /// <summary>
  /// The end of central directory record, and the Zip64 records that widen it. Each Read method
  /// starts after the record's signature.
  /// </summary>
  internal class EndHeader
  {
    #region Constructors

    public EndHeader()
    {
      // Empty rather than null, because WriteToStream encodes the comment and encoding null
      // throws.
      m_zipComment = string.Empty;
    }

    /// <summary>
    /// A copy to write with: whether Zip64 records are needed is worked out again from the
    /// values written.
    /// </summary>
    public EndHeader( EndHeader template )
    {
      m_diskNumber = template.m_diskNumber;
      m_centralDiskNumber = template.m_centralDiskNumber;
      m_centralHeadersCurrentDisk = template.m_centralHeadersCurrentDisk;
      m_centralHeadersTotal = template.m_centralHeadersTotal;
      m_centralDirectorySize = template.m_centralDirectorySize;
      m_centralDirectoryOffset = template.m_centralDirectoryOffset;
      m_zip64EndHeaderDiskNumber = template.m_zip64EndHeaderDiskNumber;
      m_zip64EndHeaderOffset = template.m_zip64EndHeaderOffset;
      m_offset = template.m_offset;
      m_zipComment = template.m_zipComment;
    }

    public EndHeader( BinaryReader reader )
    {
      // The classic record's fields in order: four 16-bit disk numbers and counts, then the 32-bit
      // size and offset, widened into fields that also fit the Zip64 values.
      m_diskNumber = reader.ReadUInt16();
      m_centralDiskNumber = reader.ReadUInt16();
      m_centralHeadersCurrentDisk = reader.ReadUInt16();
      m_centralHeadersTotal = reader.ReadUInt16();
      m_centralDirectorySize = reader.ReadUInt32();
      m_centralDirectoryOffset = reader.ReadUInt32();

      ushort commentLength = reader.ReadUInt16();
      // Decoded with code page 437; the 16-bit length field limits it to 65535 bytes.
      m_zipComment = Xceed.Utils.Strings.Encoding.OEMEncoding.GetString( reader.ReadBytes( commentLength ) );

      // A field at its largest value means that the real value is in the Zip64 records.
      m_zip64Format = ( m_diskNumber == 0xFFFF ) || ( m_centralDiskNumber == 0xFFFF )
        || ( m_centralHeadersCurrentDisk == 0xFFFF ) || ( m_centralHeadersTotal == 0xFFFF )
        || ( m_centralDirectorySize == 0xFFFFFFFF ) || ( m_centralDirectoryOffset == 0xFFFFFFFF );
    }

    #endregion

    #region Reading

    public void ReadZip64EndLocator( BinaryReader reader )
    {
      m_zip64EndHeaderDiskNumber = reader.ReadUInt32();
      m_zip64EndHeaderOffset = reader.ReadInt64();
      // The total number of disks, read only to move past it.
      reader.ReadUInt32();
    }

    public void ReadZip64EndHeader( BinaryReader reader )
    {
      // Skips the record size and the version-made-by and version-needed fields; any extensible
      // data after the offset is left unread.
      reader.ReadUInt64();
      reader.ReadUInt16();
      reader.ReadUInt16();
      m_diskNumber = reader.ReadUInt32();
      m_centralDiskNumber = reader.ReadUInt32();
      m_centralHeadersCurrentDisk = reader.ReadUInt64();
      m_centralHeadersTotal = reader.ReadUInt64();
      m_centralDirectorySize = reader.ReadUInt64();
      m_centralDirectoryOffset = reader.ReadInt64();
    }

    #endregion

    #region Writing

    /// <summary>
    /// The end record; each value too large for its field is written at its largest value, and
    /// the Zip64 records hold it.
    /// </summary>
    public void WriteToStream( Stream stream )
    {
      byte[] comment = Xceed.Utils.Strings.Encoding.OEMEncoding.GetBytes( m_zipComment );
      BinaryWriter writer = new BinaryWriter( new MemoryStream() );

      writer.Write( ZipEndHeaders.EndHeaderSignature );
      writer.Write( ItemHeader.SafeUInt16( m_diskNumber ) );
      writer.Write( ItemHeader.SafeUInt16( m_centralDiskNumber ) );
      writer.Write( ItemHeader.SafeUInt16( m_centralHeadersCurrentDisk ) );
      writer.Write( ItemHeader.SafeUInt16( m_centralHeadersTotal ) );
      writer.Write( ItemHeader.SafeUInt32( m_centralDirectorySize ) );
      writer.Write( ItemHeader.SafeUInt32( m_centralDirectoryOffset ) );
      // The checked cast throws OverflowException for a comment over 65535 encoded bytes instead
      // of writing a wrapped length.
      writer.Write( checked( ( ushort )comment.Length ) );
      writer.Write( comment );

      EndHeader.WriteNoBreak( stream, writer );
    }

    /// <summary>
    /// The Zip64 end record, then its locator.
    /// </summary>
    public void WriteZip64EndHeader( Stream stream )
    {
      BinaryWriter writer = new BinaryWriter( new MemoryStream() );

      writer.Write( ZipEndHeaders.Zip64EndHeaderSignature );
      // Size of the rest of the record after this field: 2 + 2 for the versions, 4 + 4 disk
      // numbers, 8 + 8 counts, 8 for the size and 8 for the offset make 44, with no extensible
      // data.
      writer.Write( ( ulong )44 );
      writer.Write( ( ushort )ZipVersionField.VerZip64 );
      writer.Write( ( ushort )ZipVersionField.VerZip64 );
      writer.Write( m_diskNumber );
      writer.Write( m_centralDiskNumber );
      writer.Write( m_centralHeadersCurrentDisk );
      writer.Write( m_centralHeadersTotal );
      writer.Write( m_centralDirectorySize );
      writer.Write( m_centralDirectoryOffset );

      // The locator follows the end record at once; Zip64EndHeaderOffset is written as set, so it
      // must already hold where the Zip64 end record starts.
      writer.Write( ZipEndHeaders.Zip64EndLocatorSignature );
      writer.Write( m_zip64EndHeaderDiskNumber );
      writer.Write( m_zip64EndHeaderOffset );
      // The total disk count, the zero-based disk number plus one: disk 2 gives 3.
      writer.Write( m_diskNumber + 1 );

      EndHeader.WriteNoBreak( stream, writer );
    }

    private static void WriteNoBreak( Stream stream, BinaryWriter writer )
    {
      byte[] record = ( ( MemoryStream )writer.BaseStream ).ToArray();
      // Find walks PassThroughStream wrappers; if an IZipStream is among them the record goes to
      // its WriteNoBreak as one block, otherwise to one plain Write.
      IZipStream zipStream = stream.Find<IZipStream>();

      if( zipStream == null )
        stream.Write( record, 0, record.Length );
      else
        zipStream.WriteNoBreak( stream, record, 0, record.Length );
    }

    #endregion

    #region Properties

    public bool Zip64Format
    {
      get
      {
        // Also true when a value no longer fits the classic record, as 70000 central headers
        // exceed 0xFFFF. The maximum itself counts, since that value is what marks a field as held
        // in the Zip64 records.
        return m_zip64Format || ( m_diskNumber >= 0xFFFF ) || ( m_centralDiskNumber >= 0xFFFF )
          || ( m_centralHeadersCurrentDisk >= 0xFFFF ) || ( m_centralHeadersTotal >= 0xFFFF )
          || ( m_centralDirectorySize >= 0xFFFFFFFF ) || ( m_centralDirectoryOffset >= 0xFFFFFFFF );
      }
      // Setting false does not clear the getter while any value is too large.
      set { m_zip64Format = value; }
    }

    public uint DiskNumber
    {
      get { return m_diskNumber; }
      set { m_diskNumber = value; }
    }

    public uint CentralDiskNumber
    {
      get { return m_centralDiskNumber; }
      set { m_centralDiskNumber = value; }
    }

    public ulong CentralHeadersCurrentDisk
    {
      get { return m_centralHeadersCurrentDisk; }
      set { m_centralHeadersCurrentDisk = value; }
    }

    public ulong CentralHeadersTotal
    {
      get { return m_centralHeadersTotal; }
      set { m_centralHeadersTotal = value; }
    }

    public ulong CentralDirectorySize
    {
      get { return m_centralDirectorySize; }
      set { m_centralDirectorySize = value; }
    }

    public long CentralDirectoryOffset
    {
      get { return m_centralDirectoryOffset; }
      set { m_centralDirectoryOffset = value; }
    }

    public uint Zip64EndHeaderDiskNumber
    {
      get { return m_zip64EndHeaderDiskNumber; }
      set { m_zip64EndHeaderDiskNumber = value; }
    }

    public long Zip64EndHeaderOffset
    {
      get { return m_zip64EndHeaderOffset; }
      set { m_zip64EndHeaderOffset = value; }
    }

    /// <summary>
    /// Where the record lies in the zip file.
    /// </summary>
    public long Offset
    {
      get { return m_offset; }
      set { m_offset = value; }
    }

    public string ZipComment
    {
      get { return m_zipComment; }
      set { m_zipComment = value; }
    }

    #endregion

    #region Private fields

    private bool m_zip64Format;
    private uint m_diskNumber;
    private uint m_centralDiskNumber;
    private ulong m_centralHeadersCurrentDisk;
    private ulong m_centralHeadersTotal;
    private ulong m_centralDirectorySize;
    private long m_centralDirectoryOffset;
    private uint m_zip64EndHeaderDiskNumber;
    private long m_zip64EndHeaderOffset;
    private long m_offset;
    private string m_zipComment;

    #endregion
  }
}
