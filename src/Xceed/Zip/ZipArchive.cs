using System;
using Xceed.FileSystem;

namespace Xceed.Zip
{
  /// <summary>
  /// A zip file seen as the root folder of the files and folders it holds.
  /// </summary>
  public class ZipArchive : ZippedFolder
  {
    public ZipArchive( AbstractFile zipFile )
      : base( zipFile, FileSystemItem.FolderSeparator )
    {
    }

    internal ZipArchive( ZipHandler handler )
      : base( handler, FileSystemItem.FolderSeparator )
    {
    }
  }
}
