/*
 * Carries one progress report: the header of the item being written and its running byte count,
 * which the writer fills with the item's uncompressed total so far.
 */
using System;

namespace Xceed.Zip.ReaderWriter
{
	public class ZipWriterByteProgressionEventArgs : EventArgs
	{
		public ZipWriterByteProgressionEventArgs( ZipItemLocalHeader zipItemLocalHeader, Int64 bytesProcessed )
		{
			m_bytesProcessed = bytesProcessed;
			m_zipItemLocalHeader = zipItemLocalHeader;
		}

		public Int64 BytesProcessed
		{
			get
			{
				return m_bytesProcessed;
			}
		}

		public ZipItemLocalHeader ZipItemLocalHeader
		{
			get 
			{ 
				// Throws instead of returning null, so handlers reading this property must expect
				// an exception when no header was supplied.
				if ( m_zipItemLocalHeader == null )
				{
					throw new NullReferenceException( "ZipItemLocalHeader is null." );
				}

				return m_zipItemLocalHeader; 
			}
		}

		#region Privates & Internals

		private Int64 m_bytesProcessed;
		private ZipItemLocalHeader m_zipItemLocalHeader;
		#endregion //Privates & Internals
	}
}
