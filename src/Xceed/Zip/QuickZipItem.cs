using Xceed.FileSystem.Quick;

namespace Xceed.Zip
{
  /// <summary>
  /// An entry found by the unused QuickZipCompression.
  /// </summary>
  internal class QuickZipItem : AbstractQuickActionItem
  {
    public QuickZipItem( ZippedFile file )
    {
      m_file = file;
    }

    private ZippedFile m_file;
  }
}
