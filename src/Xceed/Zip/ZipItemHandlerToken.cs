using System;

namespace Xceed.Zip
{
  /// <summary>
  /// Holds a reference on the archive while one entry is used, so that a change made through it
  /// is written when the token is disposed.
  /// </summary>
  internal sealed class ZipItemHandlerToken : IDisposable
  {
    public ZipItemHandlerToken( ZipItemHandler itemHandler )
    {
      if( itemHandler == null )
        throw new ArgumentNullException( "itemHandler" );

      m_itemHandler = itemHandler;
      m_itemHandler.Handler.AddReference();
    }

    public ZipItemHandler ItemHandler
    {
      get { return m_itemHandler; }
    }

    public ZipItemHandler ZipItemHandler
    {
      get { return m_itemHandler; }
    }

    public void Dispose()
    {
      if( !m_disposed )
      {
        m_disposed = true;
        m_itemHandler.Handler.ReleaseReference();
      }
    }

    private ZipItemHandler m_itemHandler;
    private bool m_disposed;
  }
}
