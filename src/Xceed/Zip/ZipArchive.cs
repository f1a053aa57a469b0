using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  /// <summary>
  /// A zip file seen as the root folder of the files and folders it holds. The changes made
  /// between BeginUpdate and EndUpdate are written to the zip file once, at the end.
  /// </summary>
  public class ZipArchive : ZippedFolder, IBatchUpdateable
  {
    public ZipArchive( AbstractFile zipFile )
      : base( zipFile, FileSystemItem.FolderSeparator )
    {
    }

    internal ZipArchive( ZipHandler handler )
      : base( handler, FileSystemItem.FolderSeparator )
    {
    }

    #region IBatchUpdateable

    public void BeginUpdate()
    {
      this.BeginUpdate( FileSystemEvents.Empty, null );
    }

    public void BeginUpdate( FileSystemEvents events, object userData )
    {
      m_zipHandler.BeginUpdate( events.CreateSession( this, userData ) );
    }

    public void EndUpdate()
    {
      this.EndUpdate( FileSystemEvents.Empty, null );
    }

    public void EndUpdate( FileSystemEvents events, object userData )
    {
      m_zipHandler.EndUpdate( events.CreateSession( this, userData ) );
    }

    #endregion
  }
}
