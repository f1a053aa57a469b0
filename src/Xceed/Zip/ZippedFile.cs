/*
 * Exposes one file entry inside a zip archive as an AbstractFile, so callers can read, write,
 * create, delete, rename and query it like any other file system item. Each instance holds only
 * the entry's full name and a ZipHandler. Nearly every member looks the entry up by name through
 * m_zipHandler.GetItemToken inside a using block, works on the ZipItemHandler that token exposes,
 * and disposes the token before returning. The public OpenRead and OpenWrite overloads validate
 * arguments, open an events session with this file as the current item, and route to the protected
 * DoOpenRead and DoOpenWrite methods, which fill in handler-wide defaults when the caller gives
 * none. Most failures pass through PrepareException, which may supply a replacement exception;
 * when it returns null the original is rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Strings;

namespace Xceed.Zip
{
	public class ZippedFile : AbstractFile
	{
		/// <summary>
		/// Shortcut with no event callbacks and no user data; all validation and name normalization
		/// happen in the full constructor.
		/// </summary>
		public ZippedFile( AbstractFile zipFile, string fileName )
			: this( FileSystemEvents.Empty, null, zipFile, fileName )
		{
		}

		/// <summary>
		/// Checks the arguments, normalizes the name into a separator-rooted path, and only then
		/// acquires the handler for the archive file.
		/// </summary>
		public ZippedFile(
			FileSystemEvents events,
			object userData,
			AbstractFile zipFile,
			string fileName )
		{
			Licenser.VerifyLicense();

			if( events == null )
				throw new ArgumentNullException( "events" );
			if( zipFile == null )
				throw new ArgumentNullException( "zipFile" );
			if( fileName == null )
				throw new ArgumentNullException( "fileName" );

			fileName = fileName.TrimEnd( null ); // Trim whitespace at the end.

			if( fileName.Length == 0 )
				throw new ArgumentException( "The file name is empty or contains only whitespace.", "fileName" );

			// Invalid characters are checked before separators are normalized, so both separator
			// characters must be absent from InvalidChars for nested names to pass.
			if( fileName.IndexOfAny( InvalidChars ) != -1 )
				throw new ArgumentException( "The file name contains invalid characters.", "fileName" );

			// Either separator is accepted from callers but only the primary one is stored, so
			// full-name comparisons elsewhere see a single form; on Windows "docs/a.txt" becomes
			// "docs\a.txt".
			fileName = fileName.Replace( Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar );

			// A trailing separator, still present after trimming, marks a folder name: "docs/" or
			// "docs\ " is rejected here.
			if( fileName.EndsWith( Path.DirectorySeparatorChar.ToString() ) )
				throw new ArgumentException( "The file name represents a folder.", "fileName" );

			// Stored names always start with a separator: on Windows "docs\a.txt" becomes
			// "\docs\a.txt", while "\docs\a.txt" is kept as is.
			if( !fileName.StartsWith( Path.DirectorySeparatorChar.ToString() ) )
				fileName = Path.DirectorySeparatorChar + fileName;

			try
			{
				// The session exists only so that opening or locating the archive can raise events
				// with this file as the sender.
				FileSystemEventsSession session = events.CreateSession( this, userData );

				m_zipHandler = ZipHandler.GetZipHandler( session, zipFile );
			}
			catch( Exception ex )
			{
				// Uses the overload that takes the zip file explicitly, because m_zipHandler has
				// not been assigned when this catch runs.
				Exception preparedException = this.PrepareException( ex, zipFile );

				if( preparedException != null )
					throw preparedException;

				// A bare throw rethrows the original exception with its stack trace when
				// PrepareException has nothing to substitute.
				throw;
			}

			// The name is stored only after the handler was obtained, so a failure above leaves
			// m_fullName at its empty default.
			m_fullName = fileName;
		}

		/// <summary>
		/// Read-only view of the compression level recorded for this entry; changing it requires
		/// rewriting the entry through OpenWrite.
		/// </summary>
		public virtual CompressionLevel CompressionLevel
		{
			get
			{
				CompressionLevel compressionLevel;

				try
				{
					// The token is scoped to this one read and disposed immediately, the same
					// pattern every handler-backed property below follows.
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						compressionLevel = zipItemHandlerToken.ZipItemHandler.CompressionLevel;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return compressionLevel;
			}
		}

		public virtual CompressionMethod CompressionMethod
		{
			get
			{
				CompressionMethod compressionMethod;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						compressionMethod = zipItemHandlerToken.ZipItemHandler.CompressionMethod;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return compressionMethod;
			}
		}

		public virtual int Crc32
		{
			get
			{
				int crc;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						crc = (int)zipItemHandlerToken.ZipItemHandler.Crc32;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return crc;
			}
		}

		public virtual long CompressedSize
		{
			get
			{
				long compressedSize;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						compressedSize = zipItemHandlerToken.ZipItemHandler.CompressedSize;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return compressedSize;
			}
		}

		/// <summary>
		/// The entry's own comment, read from and written to the handler's FileComment;
		/// DoApplyPropertiesTo copies it when this file is copied to another zipped item.
		/// </summary>
		public virtual string Comment
		{
			get
			{
				string fileComment;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						fileComment = zipItemHandlerToken.ZipItemHandler.FileComment;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return fileComment;
			}
			set
			{
				try
				{
					// The new comment is handed to the item handler; whether and when the archive
					// is rewritten is left to the handler.
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						zipItemHandlerToken.ZipItemHandler.FileComment = value;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}
			}
		}

		public virtual bool Encrypted
		{
			get
			{
				bool encrypted;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						encrypted = zipItemHandlerToken.ZipItemHandler.Encrypted;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return encrypted;
			}
		}

		public virtual EncryptionMethod EncryptionMethod
		{
			get
			{
				EncryptionMethod encryptionMethod;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						encryptionMethod = zipItemHandlerToken.ZipItemHandler.EncryptionMethod;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return encryptionMethod;
			}
		}

		public virtual int EncryptionStrength
		{
			get
			{
				int encryptionStrength;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						encryptionStrength = zipItemHandlerToken.ZipItemHandler.EncryptionStrength;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return encryptionStrength;
			}
		}

		/// <summary>
		/// Converts the handler's disk number into the value exposed here: a stored 0 is returned
		/// as 1, a stored 4 as 5, and uint.MaxValue is returned as 0.
		/// </summary>
		public virtual int DiskNumber
		{
			get
			{
				int diskNumber;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
					{
						uint diskNumberExternal = zipItemHandlerToken.ZipItemHandler.DiskNumber;

						if( diskNumberExternal == uint.MaxValue )
							diskNumber = 0;
						else
							diskNumber = (int)diskNumberExternal + 1;
					}
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return diskNumber;
			}
		}

		/// <summary>
		/// Getter builds a flag set from the headers attached to the entry; unlike most members it
		/// does not route exceptions through PrepareException.
		/// </summary>
		public ExtraHeaders ExtraHeaders
		{
			get
			{
				ExtraHeaders extraHeaders = ExtraHeaders.None;

				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
				{
					// Every header is inspected, so the result is the union of flags; an entry
					// carrying headers with signatures 10 and 21589 yields FileTimes |
					// ExtendedTimeStamp.
					foreach( ExtraHeader extraHeader in zipItemHandlerToken.ZipItemHandler.ExtraHeaders )
					{
						switch( extraHeader.Signature )
						{
							// Only these three signature values are recognised; any other header
							// in the list contributes no flag and is left untouched by the setter.
							case 21838:
								extraHeaders |= ExtraHeaders.Unicode;
								break;
							case 10:
								extraHeaders |= ExtraHeaders.FileTimes;
								break;
							case 21589:
								extraHeaders |= ExtraHeaders.ExtendedTimeStamp;
								break;
						}
					}
				}

				return extraHeaders;
			}
			// Makes the header list match the requested flags: each of the three kinds is added
			// when requested and missing, and removed when not requested but present.
			set
			{
				// Rejects any bit outside the three known flags; masking the value with the three
				// flags must give back the value unchanged.
				if( ( value & ( ExtraHeaders.Unicode | ExtraHeaders.FileTimes | ExtraHeaders.ExtendedTimeStamp ) ) != value )
					throw new ArgumentException( "Unknown extra header flag.", "DefaultExtraHeaders" );

				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
				{
					try
					{
						ZipItemHandler zipItemHandler = zipItemHandlerToken.ZipItemHandler;
						// Searches by the same signature the getter maps to Unicode, so getter and
						// setter agree on which header each flag means.
						ExtraHeader extraHeader = zipItemHandler.ExtraHeaders.Find( 21838 );

						if( ( value & ExtraHeaders.Unicode ) == ExtraHeaders.Unicode )
						{
							if( extraHeader == null )
							{
								// A fresh header is added only when none with this signature
								// exists, so setting the same flags twice leaves the list and
								// dirtiness as they were.
								zipItemHandler.ExtraHeaders.Add( new UnicodeExtraHeader() );
								// The handler is marked dirty only when the list actually changes;
								// if the entry has Unicode only and the value is FileTimes,
								// Unicode is removed and FileTimes added, while no
								// ExtendedTimeStamp header is touched.
								m_zipHandler.Dirty = Dirtiness.Dirty;
							}
						}
						else if( extraHeader != null )
						{
							zipItemHandler.ExtraHeaders.Remove( extraHeader );
							m_zipHandler.Dirty = Dirtiness.Dirty;
						}

						// The same variable is reused for each signature lookup; each block below
						// repeats the add-or-remove rule for its own flag.
						extraHeader = zipItemHandler.ExtraHeaders.Find( 10 );

						if( ( value & ExtraHeaders.FileTimes ) == ExtraHeaders.FileTimes )
						{
							if( extraHeader == null )
							{
								zipItemHandler.ExtraHeaders.Add( new FileTimesExtraHeader() );
								m_zipHandler.Dirty = Dirtiness.Dirty;
							}
						}
						else if( extraHeader != null )
						{
							zipItemHandler.ExtraHeaders.Remove( extraHeader );
							m_zipHandler.Dirty = Dirtiness.Dirty;
						}

						extraHeader = zipItemHandler.ExtraHeaders.Find( 21589 );

						if( ( value & ExtraHeaders.ExtendedTimeStamp ) == ExtraHeaders.ExtendedTimeStamp )
						{
							if( extraHeader == null )
							{
								zipItemHandler.ExtraHeaders.Add( new ExtendedTimeStampExtraHeader() );
								m_zipHandler.Dirty = Dirtiness.Dirty;
							}
						}
						else if( extraHeader != null )
						{
							zipItemHandler.ExtraHeaders.Remove( extraHeader );
							m_zipHandler.Dirty = Dirtiness.Dirty;
						}
					}
					finally
					{
						// Runs in finally so the handler is notified even when adding or removing
						// a header throws partway, after earlier changes may already have been
						// applied.
						m_zipHandler.RequiresUpdate();
					}
				}
			}
		}

		/// <summary>
		/// The archive that holds this entry, as last recorded by the shared handler.
		/// </summary>
		public override AbstractFile HostFile
		{
			get { return m_zipHandler.LastZipFile; }
		}

		public virtual TextEncoding TextEncoding
		{
			get
			{
				TextEncoding textEncoding;

				try
				{
					// A set LanguageEncoding flag on the entry maps to Unicode; otherwise the
					// entry reports the default encoding.
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						textEncoding = zipItemHandlerToken.ZipItemHandler.LanguageEncoding ? TextEncoding.Unicode : TextEncoding.Default;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return textEncoding;
			}
		}

		public virtual UnicodeUsagePolicy UnicodeUsagePolicy
		{
			get
			{
				UnicodeUsagePolicy unicodeUsagePolicy;

				try
				{
					// Entries flagged to use Unicode only for non-ASCII names report NonASCIIOnly;
					// all others report Always.
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						unicodeUsagePolicy = zipItemHandlerToken.ZipItemHandler.UnicodeOnNonASCIIOnly ? UnicodeUsagePolicy.NonASCIIOnly : UnicodeUsagePolicy.Always;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return unicodeUsagePolicy;
			}
		}

		/// <summary>
		/// Reading overloads default to FileShare.Read and to empty events when not given; all
		/// funnel into the four-argument overload.
		/// </summary>
		public Stream OpenRead( string decryptionPassword )
		{
			return this.OpenRead( FileShare.Read, decryptionPassword );
		}

		public Stream OpenRead( FileShare share, string decryptionPassword )
		{
			return this.OpenRead( FileSystemEvents.Empty, null, share, decryptionPassword );
		}

		public Stream OpenRead( FileSystemEvents events, object userData, string decryptionPassword )
		{
			return this.OpenRead( events, userData, FileShare.Read, decryptionPassword );
		}

		public Stream OpenRead(
			FileSystemEvents events,
			object userData,
			FileShare share,
			string decryptionPassword )
		{
			if( events == null )
				throw new ArgumentNullException( "events" );

			// Only None and Read are accepted; both fall through to the same open path, and every
			// other share value drops to the exception after the switch.
			switch( share )
			{
				case FileShare.None:
				case FileShare.Read:
					Stream stream;

					try
					{
						FileSystemEventsSession session = events.CreateSession( this, userData );
						// The session's current item is set to this file so events raised while
						// the stream is opened refer to it.
						session.CurrentItem = this;

						stream = this.DoOpenRead( session, share, decryptionPassword );
					}
					catch( Exception ex )
					{
						// Uses the prepared exception when one is returned, otherwise the caught
						// one.
						throw this.PrepareException( ex ) ?? ex;
					}

					return stream;
			}

			// Reached for any share value other than None or Read, for example
			// FileShare.ReadWrite.
			throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None or FileShare.Read for reading.", this );
		}

		/// <summary>
		/// Writing overloads default to FileShare.None and empty events; callers that pass
		/// overwrite false or another share value are rejected in the seven-argument overload
		/// below.
		/// </summary>
		public Stream OpenWrite(
			bool overwrite,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword )
		{
			return this.OpenWrite( overwrite, FileShare.None, compressionMethod, compressionLevel, encryptionPassword );
		}

		public Stream OpenWrite(
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword,
			EncryptionMethod encryptionMethod,
			int encryptionStrength )
		{
			return this.OpenWrite( FileSystemEvents.Empty, null, compressionMethod, compressionLevel, encryptionPassword, encryptionMethod, encryptionStrength );
		}

		public Stream OpenWrite(
			bool overwrite,
			FileShare share,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword )
		{
			return this.OpenWrite( FileSystemEvents.Empty, null, overwrite, share, compressionMethod, compressionLevel, encryptionPassword );
		}

		public Stream OpenWrite(
			FileSystemEvents events,
			object userData,
			bool overwrite,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword )
		{
			return this.OpenWrite( events, userData, overwrite, FileShare.None, compressionMethod, compressionLevel, encryptionPassword );
		}

		/// <summary>
		/// This encryption-aware overload takes no overwrite or share argument: it always opens
		/// with overwrite true and FileShare.None, and it does not check that the entry exists
		/// first.
		/// </summary>
		public Stream OpenWrite(
			FileSystemEvents events,
			object userData,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword,
			EncryptionMethod encryptionMethod,
			int encryptionStrength )
		{
			if( events == null )
				throw new ArgumentNullException( "events" );

			// The read-only check uses the Attributes property, so it reads the entry's stored
			// attributes before any stream is opened.
			if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
				throw new ItemIsReadOnlyException( this );

			Stream stream;

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );
				session.CurrentItem = this;

				stream = this.DoOpenWrite( session, true, FileShare.None, compressionMethod, compressionLevel, encryptionPassword, encryptionMethod, encryptionStrength );
			}
			catch( Exception ex )
			{
				throw this.PrepareException( ex ) ?? ex;
			}

			return stream;
		}

		/// <summary>
		/// Checks run in this order: null events, overwrite, read-only attribute, share mode; the
		/// first failing one decides the exception.
		/// </summary>
		public Stream OpenWrite(
			FileSystemEvents events,
			object userData,
			bool overwrite,
			FileShare share,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword )
		{
			if( events == null )
				throw new ArgumentNullException( "events" );

			// Writing into an entry always replaces its content, so overwrite false is reported as
			// unsupported rather than appended to.
			if( !overwrite )
				throw new FileSystemNotSupportedException( this );

			if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
				throw new ItemIsReadOnlyException( this );

			if( share != FileShare.None )
				throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None for writing.", this );

			Stream stream;

			try
			{
				FileSystemEventsSession session = events.CreateSession( this, userData );
				session.CurrentItem = this;

				stream = this.DoOpenWrite( session, overwrite, share, compressionMethod, compressionLevel, encryptionPassword );
			}
			catch( Exception ex )
			{
				throw this.PrepareException( ex ) ?? ex;
			}

			return stream;
		}

		/// <summary>
		/// Used by other zip types that already hold a handler; the name is stored as given, with
		/// no trimming, separator normalization or validation, so callers must pass it in the
		/// stored form.
		/// </summary>
		internal ZippedFile( ZipHandler handler, string fullName )
		{
			if( handler == null )
				throw new ArgumentNullException( "handler" );
			if( fullName == null )
				throw new ArgumentNullException( "fullName" );

			// Obtains the handler through ZipHandler.GetZipHandler from the existing one, the same
			// route the public constructor uses, so the finalizer can release it the same way.
			m_zipHandler = ZipHandler.GetZipHandler( handler );
			m_fullName = fullName;
		}

		/// <summary>
		/// Gives the handler back to ZipHandler.RemoveZipHandler; the null check covers objects
		/// whose constructor threw before m_zipHandler was assigned, since the finalizer still runs
		/// for them.
		/// </summary>
		~ZippedFile()
		{
			if( m_zipHandler != null )
				ZipHandler.RemoveZipHandler( m_zipHandler );
		}

		protected override string DoName
		{
			get
			{
				string name;

				try
				{
					// Takes the last path segment of the stored name, so "\docs\a.txt" yields
					// "a.txt".
					name = StringHelper.ReplaceNull( Path.GetFileName( m_fullName ) );
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return name;
			}
			set
			{
				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
					{
						// The new full name is the parent's full name joined directly with the
						// value, so the value is expected to be a bare name rather than a path.
						string fullName = zipItemHandlerToken.ItemHandler.ParentFullName + value;

						zipItemHandlerToken.ItemHandler.RenameTo( fullName );
						// m_fullName is refreshed from the handler only after RenameTo succeeds,
						// so later lookups by name find the renamed entry, and a failed rename
						// leaves the old name in place.
						m_fullName = zipItemHandlerToken.ItemHandler.FullName;
					}
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}
			}
		}

		/// <summary>
		/// Returns the stored name directly, without consulting the archive, so it stays available
		/// even when the entry does not exist.
		/// </summary>
		protected override string DoFullName
		{
			get
			{
				string fullName;

				try
				{
					fullName = m_fullName;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return fullName;
			}
		}

		protected override FileAttributes DoAttributes
		{
			get
			{
				FileAttributes fileAttributes;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						fileAttributes = zipItemHandlerToken.ZipItemHandler.FileAttributes;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return fileAttributes;
			}
			set
			{
				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						zipItemHandlerToken.ZipItemHandler.FileAttributes = value;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}
			}
		}

		/// <summary>
		/// Always reports that a creation time is available; the value itself comes from the
		/// handler.
		/// </summary>
		protected override bool DoHasCreationDateTime
		{
			get { return true; }
		}

		protected override DateTime DoCreationDateTime
		{
			get
			{
				DateTime creationDateTime;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						creationDateTime = zipItemHandlerToken.ZipItemHandler.CreationDateTime;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return creationDateTime;
			}
			set
			{
				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						zipItemHandlerToken.ZipItemHandler.CreationDateTime = value;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}
			}
		}

		protected override DateTime DoLastWriteDateTime
		{
			get
			{
				DateTime lastWriteDateTime;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						lastWriteDateTime = zipItemHandlerToken.ZipItemHandler.LastModifiedDateTime;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return lastWriteDateTime;
			}
			set
			{
				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
					{
						// DateTime.MinValue is ignored rather than written, so assigning it leaves
						// the entry's modification time unchanged.
						if( value != DateTime.MinValue )
							zipItemHandlerToken.ZipItemHandler.LastModifiedDateTime = value;
					}
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}
			}
		}

		/// <summary>
		/// Always reports that a last-access time is available; the value itself comes from the
		/// handler.
		/// </summary>
		protected override bool DoHasLastAccessDateTime
		{
			get { return true; }
		}

		protected override DateTime DoLastAccessDateTime
		{
			get
			{
				DateTime lastAccessDateTime;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						lastAccessDateTime = zipItemHandlerToken.ZipItemHandler.LastAccessDateTime;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return lastAccessDateTime;
			}
			set
			{
				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						zipItemHandlerToken.ZipItemHandler.LastAccessDateTime = value;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}
			}
		}

		/// <summary>
		/// Builds a new folder object on the same handler each time rather than caching one.
		/// </summary>
		protected override AbstractFolder DoParentFolder
		{
			get
			{
				AbstractFolder parentFolder;

				try
				{
					string parentFullName = ZipHandler.GetParentFullName( m_fullName );

					// A one-character parent name is treated as the archive root and yields a
					// ZipArchive; any longer name yields a ZippedFolder for that path.
					if( parentFullName.Length == 1 )
						parentFolder = new ZipArchive( m_zipHandler );
					else
						parentFolder = new ZippedFolder( m_zipHandler, parentFullName );
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return parentFolder;
			}
		}

		/// <summary>
		/// The root is always a new ZipArchive over the shared handler, whatever the depth of this
		/// entry.
		/// </summary>
		protected override AbstractFolder DoRootFolder
		{
			get
			{
				AbstractFolder rootFolder;

				try
				{
					rootFolder = new ZipArchive( m_zipHandler );
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return rootFolder;
			}
		}

		protected override bool DoExists
		{
			get
			{
				bool result;

				try
				{
					// Existence is asked of the item handler for this name; a ZippedFile can
					// therefore describe an entry that has not been created yet.
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
						result = zipItemHandlerToken.ItemHandler.Exists;
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return result;
			}
		}

		/// <summary>
		/// Reports the uncompressed size; the compressed size is available separately through
		/// CompressedSize.
		/// </summary>
		protected override long DoSize
		{
			get
			{
				long uncompressedSize;

				try
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
					{
						// A missing entry raises ItemDoesNotExistException rather than reporting a
						// size.
						if( !this.Exists )
							throw new ItemDoesNotExistException( this );

						uncompressedSize = zipItemHandlerToken.ZipItemHandler.UncompressedSize;
					}
				}
				catch( Exception ex )
				{
					Exception preparedException = this.PrepareException( ex );

					if( preparedException != null )
						throw preparedException;

					throw;
				}

				return uncompressedSize;
			}
		}

		/// <summary>
		/// Base-class read path: it checks existence and share mode, then reads with the handler's
		/// default decryption password.
		/// </summary>
		protected override Stream DoOpenRead( FileSystemEventsSession session, FileShare share )
		{
			Stream stream;

			try
			{
				if( !this.Exists )
					throw new ItemDoesNotExistException( this );

				switch( share )
				{
					case FileShare.None:
					case FileShare.Read:
						// The password comes from the handler, so all entries read through this
						// path share the same default.
						stream = this.DoOpenRead( session, share, m_zipHandler.DefaultDecryptionPassword );
						break;
					default:
						throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None or FileShare.Read for reading.", this );
				}
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}

			return stream;
		}

		/// <summary>
		/// Shared endpoint for every read path; the password is passed to the item handler as
		/// received.
		/// </summary>
		protected virtual Stream DoOpenRead(
			FileSystemEventsSession session,
			FileShare share,
			string decryptionPassword )
		{
			Stream result;

			try
			{
				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
					result = zipItemHandlerToken.ZipItemHandler.OpenRead( session, share, decryptionPassword );
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}

			return result;
		}

		/// <summary>
		/// Base-class write path: it requires an existing entry, overwrite true, no read-only
		/// attribute and FileShare.None, then writes with all of the handler's default compression
		/// and encryption settings.
		/// </summary>
		protected override Stream DoOpenWrite( FileSystemEventsSession session, bool overwrite, FileShare share )
		{
			Stream stream;

			try
			{
				if( !this.Exists )
					throw new ItemDoesNotExistException( this );

				if( !overwrite )
					throw new FileSystemNotSupportedException( this );

				if( ( this.Attributes & FileAttributes.ReadOnly ) == FileAttributes.ReadOnly )
					throw new ItemIsReadOnlyException( this );

				if( share != FileShare.None )
					throw new FileSystemNotSupportedException( "ZippedFile objects can only be opened with FileShare.None for writing.", this );

				stream = this.DoOpenWrite( session, overwrite, share, m_zipHandler.DefaultCompressionMethod,
					m_zipHandler.DefaultCompressionLevel, m_zipHandler.DefaultEncryptionPassword,
					m_zipHandler.DefaultEncryptionMethod, m_zipHandler.DefaultEncryptionStrength );
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}

			return stream;
		}

		/// <summary>
		/// Six-argument variant: the overwrite argument is not forwarded, and the entry is written
		/// with EncryptionMethod.Compatible and strength 0 whatever the handler defaults are.
		/// </summary>
		protected virtual Stream DoOpenWrite(
			FileSystemEventsSession session,
			bool overwrite,
			FileShare share,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword )
		{
			Stream stream;

			try
			{
				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
				{
					// Text encoding and Unicode usage always come from the handler defaults, since
					// no overload takes them as arguments.
					stream = zipItemHandlerToken.ZipItemHandler.OpenWrite( session, share, compressionMethod, compressionLevel,
						encryptionPassword, EncryptionMethod.Compatible, 0, m_zipHandler.DefaultTextEncoding,
						m_zipHandler.DefaultUnicodeUsagePolicy );
				}
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}

			return stream;
		}

		/// <summary>
		/// Eight-argument variant used by the encryption-aware OpenWrite and by the base write
		/// path; it forwards the caller's encryption method and strength.
		/// </summary>
		protected virtual Stream DoOpenWrite(
			FileSystemEventsSession session,
			bool overwrite,
			FileShare share,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword,
			EncryptionMethod encryptionMethod,
			int encryptionStrength )
		{
			Stream stream;

			try
			{
				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
				{
					stream = zipItemHandlerToken.ZipItemHandler.OpenWrite( session, share, compressionMethod, compressionLevel,
						encryptionPassword, encryptionMethod, encryptionStrength, m_zipHandler.DefaultTextEncoding,
						m_zipHandler.DefaultUnicodeUsagePolicy );
				}
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}

			return stream;
		}

		/// <summary>
		/// Creates the entry only when it is absent and its parent folder exists; the parent is
		/// checked but never created here.
		/// </summary>
		protected override internal void DoCreate( FileSystemEventsSession session )
		{
			try
			{
				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
				{
					if( zipItemHandlerToken.ItemHandler.Exists )
						throw new ItemAlreadyExistsException( this );

					AbstractFolder parentFolder = this.ParentFolder;

					// A missing parent is reported as an internal error, so callers are expected
					// to create parent folders before reaching this point.
					if( !parentFolder.Exists )
						throw new FileSystemInternalException( "An unexpected attempt was made to create an item in a folder that does not exist.", this );

					zipItemHandlerToken.ZipItemHandler.Create();
				}
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}
		}

		/// <summary>
		/// Throws ItemDoesNotExistException when the entry is absent, so deleting twice fails on
		/// the second call.
		/// </summary>
		protected override internal void DoDelete( FileSystemEventsSession session )
		{
			try
			{
				using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
				{
					if( !zipItemHandlerToken.ItemHandler.Exists )
						throw new ItemDoesNotExistException( this );

					zipItemHandlerToken.ZipItemHandler.Delete();
				}
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}
		}

		/// <summary>
		/// Refreshes the whole shared handler rather than only this entry, which affects every item
		/// that uses the same handler.
		/// </summary>
		protected override void DoRefresh( FileSystemEventsSession session )
		{
			try
			{
				m_zipHandler.Refresh( session );
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}
		}

		/// <summary>
		/// Empty override, so no date value is rejected here before it reaches the handler.
		/// </summary>
		protected override void EnsureDateIsValid( DateTime value )
		{ }

		/// <summary>
		/// Two objects are the same only when both are ZippedFile instances on the same handler
		/// object with the same stored name.
		/// </summary>
		public override bool IsSameAs( FileSystemItem target )
		{
			if( target == null )
				return false;

			ZippedFile zippedFile = target as ZippedFile;

			// The name comparison is ordinal and case-sensitive, so "\Docs\a.txt" and
			// "\docs\a.txt" count as different items.
			if( zippedFile != null )
				return ( object.ReferenceEquals( m_zipHandler, zippedFile.m_zipHandler )
					&& ( m_fullName == zippedFile.m_fullName ) );

			return false;
		}

		/// <summary>
		/// Returns false for any path.
		/// </summary>
		protected override bool IsPathRooted( string path )
		{
			return false;
		}

		/// <summary>
		/// Acts only when the handler has a non-empty default encryption password with
		/// EncryptionMethod.Compatible; in every other case it does nothing.
		/// </summary>
		protected override void DoApplyPropertiesFrom( FileSystemEventsSession session, FileSystemItem sourceItem )
		{
			if( m_zipHandler.DefaultEncryptionPassword.Length > 0 && m_zipHandler.DefaultEncryptionMethod == EncryptionMethod.Compatible )
			{
				if( sourceItem.HasLastWriteDateTime )
				{
					using( ZipItemHandlerToken zipItemHandlerToken = m_zipHandler.GetItemToken( m_fullName ) )
					{
						DateTime lastWriteDateTime = sourceItem.LastWriteDateTime;

						// The source's last-write time is applied through
						// SetLastModifiedDateTimeCore, and TouchFile is then cleared on the item
						// handler.
						zipItemHandlerToken.ZipItemHandler.SetLastModifiedDateTimeCore( lastWriteDateTime );
						zipItemHandlerToken.ZipItemHandler.TouchFile = false;
					}
				}
			}
		}

		/// <summary>
		/// Copies this entry's comment to a zipped file or folder target; other target types
		/// receive no comment, and the base class then applies the remaining properties.
		/// </summary>
		protected override void DoApplyPropertiesTo( FileSystemEventsSession session, FileSystemItem targetItem )
		{
			try
			{
				ZippedFile zippedFile = targetItem as ZippedFile;

				if( zippedFile != null )
				{
					// A FileSystemException while setting the comment is swallowed, so the copy
					// goes on; any other exception reaches the outer catch.
					try
					{
						zippedFile.Comment = Comment;
					}
					catch( FileSystemException )
					{
						// The inability to set a comment is ignored silently.
					}
				}
				else
				{
					ZippedFolder zippedFolder = targetItem as ZippedFolder;

					if( zippedFolder != null )
						try
						{
							zippedFolder.Comment = Comment;
						}
						catch( FileSystemException )
						{
							// The inability to set a comment is ignored silently.
						}
				}
			}
			catch( Exception ex )
			{
				Exception preparedException = this.PrepareException( ex );

				if( preparedException != null )
					throw preparedException;

				throw;
			}

			// Called outside the try, so exceptions from the base implementation are not routed
			// through PrepareException.
			base.DoApplyPropertiesTo( session, targetItem );
		}

		/// <summary>
		/// Uses the archive last recorded by the handler; valid only once m_zipHandler has been
		/// assigned.
		/// </summary>
		private Exception PrepareException( Exception exception )
		{
			return ZipHandler.PrepareException( exception, this, m_zipHandler.LastZipFile );
		}

		/// <summary>
		/// Variant taking the archive explicitly, needed during construction before m_zipHandler
		/// exists.
		/// </summary>
		private Exception PrepareException( Exception exception, AbstractFile zipFile )
		{
			return ZipHandler.PrepareException( exception, this, zipFile );
		}

		/// <summary>
		/// Separator-rooted name of the entry within the archive; it is the key for every
		/// GetItemToken lookup and is updated after a rename.
		/// </summary>
		private string m_fullName = String.Empty;
		/// <summary>
		/// Handler for the archive; it may be shared with other items built from the same handler,
		/// which is why IsSameAs compares it by reference.
		/// </summary>
		private ZipHandler m_zipHandler;
	}
}
