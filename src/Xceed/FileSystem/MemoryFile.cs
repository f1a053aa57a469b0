using System;
using System.IO;

namespace Xceed.FileSystem
{
  /// <summary>
  /// A file held in memory. Only the zip library's own ZipHandler.PrepareForReading, which
  /// nothing calls, makes one; its members are not there yet.
  /// </summary>
  public class MemoryFile : AbstractFile
  {
    public MemoryFile()
    {
      throw new NotSupportedException( "Memory files are not supported." );
    }

    protected override void DoRefresh( FileSystemEventsSession session ) { throw new NotSupportedException(); }
    protected internal override void DoCreate( FileSystemEventsSession session ) { throw new NotSupportedException(); }
    protected internal override void DoDelete( FileSystemEventsSession session ) { throw new NotSupportedException(); }
    protected override string DoName { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    protected override string DoFullName { get { throw new NotSupportedException(); } }
    protected override FileAttributes DoAttributes { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    protected override DateTime DoCreationDateTime { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    protected override DateTime DoLastWriteDateTime { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    protected override DateTime DoLastAccessDateTime { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    protected override bool DoExists { get { throw new NotSupportedException(); } }
    public override bool IsSameAs( FileSystemItem target ) { throw new NotSupportedException(); }
    protected override AbstractFolder DoParentFolder { get { throw new NotSupportedException(); } }
    protected override AbstractFolder DoRootFolder { get { throw new NotSupportedException(); } }
    protected override bool IsPathRooted( string path ) { throw new NotSupportedException(); }
    protected override long DoSize { get { throw new NotSupportedException(); } }
    protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share ) { throw new NotSupportedException(); }
    protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share ) { throw new NotSupportedException(); }
  }
}
