/*
 * Holds the position and layout of one stored region: the Storage object, a disk number, a
 * starting offset, and header, data and footer sizes. The signed setters reject negative values
 * through ExceptionThrower, and TotalSize adds the three section sizes. Clear puts every field
 * back to its default.
 */
using Xceed.Utils.Exceptions;

namespace Xceed.Utils.Storage
{
	internal class StorageKey
	{
		private Storage m_storage;
		private uint m_disk;
		private long m_offset;
		private long m_headerSize;
		private long m_dataSize;
		private long m_footerSize;

		public StorageKey()
		{
		}

		public Storage Storage
		{
			get
			{
				return m_storage;
			}
			set
			{
				m_storage = value;
			}
		}

		/// <summary>
		/// Being unsigned, the disk number needs no negative check, unlike the long-valued
		/// properties below; it and Offset are virtual, so derived keys may change how they are
		/// stored.
		/// </summary>
		public virtual uint DiskNumber
		{
			get
			{
				return m_disk;
			}
			set
			{
				m_disk = value;
			}
		}

		public virtual long Offset
		{
			get
			{
				return m_offset;
			}
			set
			{
				if( value < 0 )
				{
					ExceptionThrower.ThrowArgumentOutOfRangeException( "Offset", value,
						"The offset cannot be negative." );
				}

				m_offset = value;
			}
		}

		public long HeaderSize
		{
			get
			{
				return m_headerSize;
			}
			set
			{
				if( value < 0 )
				{
					ExceptionThrower.ThrowArgumentOutOfRangeException( "HeaderSize", value,
						"The header size cannot be negative." );
				}

				m_headerSize = value;
			}
		}

		public long DataSize
		{
			get
			{
				return m_dataSize;
			}
			set
			{
				if( value < 0 )
				{
					ExceptionThrower.ThrowArgumentOutOfRangeException( "DataSize", value,
						"The data size cannot be negative." );
				}

				m_dataSize = value;
			}
		}

		public long FooterSize
		{
			get
			{
				return m_footerSize;
			}
			set
			{
				if( value < 0 )
				{
					ExceptionThrower.ThrowArgumentOutOfRangeException( "FooterSize", value,
						"The footer size cannot be negative." );
				}

				m_footerSize = value;
			}
		}

		public long TotalSize
		{
			get
			{
				// With header 30, data 1000 and footer 22 this gives 1052; a sum past
				// long.MaxValue throws OverflowException instead of wrapping negative.
				return checked( m_headerSize + m_dataSize + m_footerSize );
			}
		}

		/// <summary>
		/// Storage becomes null, so callers must set it again before using the key.
		/// </summary>
		public void Clear()
		{
			m_storage = null;
			m_disk = 0;
			m_offset = 0;
			m_headerSize = 0;
			m_dataSize = 0;
			m_footerSize = 0;
		}
	}
}
