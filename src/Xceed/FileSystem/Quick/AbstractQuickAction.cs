namespace Xceed.FileSystem.Quick
{
  /// <summary>
  /// Base of the one-call helpers over the file-system classes. Only the zip library's unused
  /// QuickZipCompression derives from it; the helpers themselves are not there yet.
  /// </summary>
  public abstract class AbstractQuickAction
  {
    protected abstract AbstractQuickActionItem OnGetFolderContentItemFound( FileSystemItem item );
  }

  public abstract class AbstractQuickActionItem
  {
  }
}
