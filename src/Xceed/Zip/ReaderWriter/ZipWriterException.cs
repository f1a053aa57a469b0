using System;

namespace Xceed.Zip.ReaderWriter
{
	/// <summary>
	/// Exception raised when any problem occurs during the creation of a Zip archive.
	/// </summary>
	public class ZipWriterException : Exception
	{
		public ZipWriterException( string message ) : this( message, null )
		{
		}

		public ZipWriterException( string message, Exception innerException )
			: base( message, innerException )
		{
			// A null or empty message is stored as an empty string, so the field is never null.
			if( string.IsNullOrEmpty( message ) )
				m_message = String.Empty;
			else
				m_message = message;

			// Kept in a private field beside the one the base constructor already holds.
			m_innerException = innerException;
		}

		private Exception m_innerException;
		private string m_message;
	}
}
