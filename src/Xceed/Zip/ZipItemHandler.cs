using System;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Streams;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Storage;

namespace Xceed.Zip
{
	/// <summary>
	/// Represents one entry of a zip archive. Every metadata property reads or writes the shared
	/// ItemHeader, so a change here is what gets written to the local and central headers.
	/// </summary>
	internal sealed class ZipItemHandler : StorageItemHandler
	{
		private ZipHandler m_zipHandler;
		private AbstractFile m_tempFile;
		private ItemHeader m_header;
		private bool m_isRootFolder;
		private bool m_folderPersistent = true;
		private int m_copyIndex;
		private string m_copyTemplate = string.Empty;
		private bool m_touchFile = true;

		#region Constructors



		public ZipItemHandler(
			ZipHandler zipHandler,
			ItemHeader header
			): base( zipHandler, header )
		{
			if( zipHandler == null )
				throw new ArgumentNullException( "zipHandler" );

			if( header == null )
				throw new ArgumentNullException( "header" );

			m_zipHandler = zipHandler;
			m_header = header;
		}



		/// <summary>
		/// A full name of exactly one character is taken as the archive root, and the root always
		/// exists.
		/// </summary>
		public ZipItemHandler(
			ZipHandler zipHandler,
			string fullName
			) : this( zipHandler, fullName, fullName.Length == 1 )
		{
		}



		public ZipItemHandler(
			ZipHandler zipHandler,
			string fullName,
			bool exists
			): base( zipHandler, exists )
		{
			if( zipHandler == null )
				throw new ArgumentNullException( "zipHandler" );

			if( fullName == null )
				throw new ArgumentNullException( "fullName" );

			m_zipHandler = zipHandler;
			m_item = m_header = new ItemHeader( fullName );

			// Only a one-character name is the root. Any other name ending in a separator is a
			// folder, but not a root folder.
			m_isRootFolder = fullName.Length == 1;

			// don't use root folders from file systems
			if( fullName.EndsWith( System.IO.Path.DirectorySeparatorChar.ToString() ) )
				m_folderPersistent = false;
		}



		#endregion



		public override bool IsRootFolder
		{
			get
			{
				return m_isRootFolder;
			}
		}



		protected override bool FullNameTooLong( string path, string name )
		{
			return false;
		}



		protected override void OnPreparingStorageOpenRead( FileSystemEventsSession session, FileShare share, object context )
		{
			base.OnPreparingStorageOpenRead( session, share, context );

			// On spanned archives the local header can sit on another disk. The disk is switched,
			// and storage told, before the base class reads from the current zip file.
			if( m_zipHandler.CurrentDiskNumber != m_header.LocalHeaderDisk )
			{
				m_zipHandler.ChangeDisk( session as ZipEventsSession, m_header.LocalHeaderDisk, DiskRequiredReason.Reading );
				m_header.Location.Storage.DiskChanged( false, m_zipHandler.CurrentDiskNumber, m_zipHandler.CurrentZipFile );
			}
		}



		protected override Stream OnPreparingReadStream( FileSystemEventsSession session, FileShare share, Stream innerStream, object context )
		{
			// The context must be the password string. An encrypted entry opened with a null
			// context fails on the Length check below.
			string decryptionPassword = (string) context;
			innerStream = base.OnPreparingReadStream( session, share, innerStream, context );

			bool computeCrc = true;

			try
			{
				if( this.Encrypted )
				{
					// An empty password is rejected here, before any decryption stream is built.
					if( decryptionPassword.Length == 0 )
						throw new InvalidDecryptionPasswordException( "The decryption password is empty.", m_zipHandler.LastZipFile );

					switch( m_header.EncryptionMethod )
					{
						case EncryptionMethod.Compatible:

							long crcOrTime;

							if( m_header.HasDescriptorHeader )
							{
								// With a descriptor header, the seed kept from the original header
								// is used instead of bits of the CRC.
								crcOrTime = m_header.OriginalEncryptionKey;
							}
							else
							{
								// infozip seeds the encryption with the msb of the Crc32. If the file was not modified, then the crc and it's msb
								// are available in the local header. If the file is been written AFTER being openned in InfoZip, then CRC32 will be
								// stored in the descriptor header. Since we do not compute the CRC32 inside Xceed.Compression (to gain performance),
								// we must set the encryption seed by reusing the CRC32 from the archive, so we have to wait that the stream
								// is decompressed to be able to set the proper encryption key. It explains the lazy init at the stream level for decryption.

								crcOrTime = (long) ( this.Crc32 >> 16 );
							}

							try
							{
								innerStream = new ZipCryptoStream( innerStream, decryptionPassword, crcOrTime, false );
							}
							catch( PasswordValidationException )
							{
								// A failed password check becomes the public password exception,
								// so callers see one exception type for both empty and wrong
								// passwords.
								throw new InvalidDecryptionPasswordException( "The decryption password is invalid." );
							}

							break;

						case EncryptionMethod.WinZipAes:

							Licenser.VerifyLicense( FeatureID.WinZipAes );


							innerStream = new AesEncryptionStream( innerStream, decryptionPassword, m_header.EncryptionStrength, false );
							// AES entries carry their own authentication, so no CRC check wrapper
							// is added for them.
							computeCrc = false;

							break;

						default:
							throw new FileSystemInternalException( "Unexpected encryption method." );
					}
				}

				try
				{
					// LZMA decoding needs both sizes from the header up front. All other methods
					// are built from the method and level alone.
					if( CompressionMethod != CompressionMethod.LZMA )
					{
						innerStream = new CompressedStream( innerStream, this.CompressionMethod, this.CompressionLevel );
					}
					else
					{
						long compressedSize = this.CompressedSize;
						long uncompressedSize = this.UncompressedSize;

						Decompressor decompressor = new ManagedLZMADecompressor( compressedSize, uncompressedSize, LZMAHeaderType.Zip );

						innerStream = new CompressedStream( innerStream, decompressor );
					}
				}
				catch( ArgumentException e )
				{
					// The compressed stream constructor rejects an unknown method with
					// ArgumentException. Here it is reported as a structure problem of the
					// archive.
					throw new InvalidZipStructureException( "The file is compressed with an unknown compression method.", m_zipHandler.LastZipFile, e );
				}

				if( computeCrc )
				{
					// The outermost stream checks the decompressed bytes against the stored CRC.
					// Decryption runs first, then decompression, then this check.
					return new Crc32Stream( innerStream, ChecksumType.CRC32, (int) this.Crc32 );
				}
				else
				{
					return innerStream;
				}
			}
			catch
			{
				throw;
			}
		}



		public override Stream OpenWrite( FileSystemEventsSession session, object _context )
		{
			if( this.IsFolder )
				throw new FileSystemInternalException( "An unexpected attempt was made to open a folder for writing.", m_zipHandler.LastZipFile );

			OpenWriteContext context = (OpenWriteContext) _context;

			// Sizes and CRC are not known until the data has been written. They are zeroed here
			// and filled in by OnWritingToStream, and a descriptor is assumed until
			// WriteDescriptorHeader decides otherwise.
			m_header.HasDescriptorHeader = true;

			m_header.UncompressedSize = 0;
			m_header.CompressedSize = 0;
			m_header.Crc32 = 0;
			// The checked cast throws OverflowException for a method value above 65535, rather
			// than storing a truncated id.
			m_header.CompressionMethod = (ZipCompressionMethod) ( checked( (ushort) ((int) context.CompressionMethod) ) );
			m_header.CompressionLevel = context.CompressionLevel;

			// An empty password means the entry is written unencrypted. A null password throws
			// here.
			m_header.Encrypted = ( context.EncryptionPassword.Length != 0 );
			m_header.EncryptionMethod = context.EncryptionMethod;
			m_header.EncryptionStrength = context.EncryptionStrength;

			m_header.LanguageEncoding = ( context.TextEncoding == TextEncoding.Unicode );
			m_header.UnicodeOnNonASCIIOnly = ( context.UnicodeUsagePolicy == UnicodeUsagePolicy.NonASCIIOnly );

			return base.OpenWrite( session, _context );
		}



		protected override Stream OnPreparingWriteStream( FileSystemEventsSession session, Stream stream, object _context )
		{
			OpenWriteContext context = (OpenWriteContext)_context;

			stream = base.OnPreparingWriteStream( session, stream, context );

			// Licence checks run before any stream is built, so an unlicensed method fails without
			// writing anything.
			if( context.CompressionMethod == CompressionMethod.Deflated64 )
			{
				Licenser.VerifyLicense( FeatureID.Deflate64 );
			}
			else if( context.CompressionMethod == CompressionMethod.BWT ||
				context.CompressionMethod == CompressionMethod.BZip2 )
			{
				Licenser.VerifyLicense( FeatureID.BZip2_BWT );
			}
			else if( context.CompressionMethod == CompressionMethod.PPMd )
			{
				Licenser.VerifyLicense( FeatureID.PPMd );
			}


			CompressedStream compressedStream = null;
			Stream result = stream;

			try
			{
				if( context.EncryptionPassword.Length > 0 )
				{
					switch( context.EncryptionMethod )
					{
						case EncryptionMethod.Compatible:

							// For compatible encryption, the dates are refreshed before the crypto
							// stream is created from the header's EncryptionKey. Keep this order.
							if( this.TouchFile )
							{
								m_header.LastModifiedDateTime = DateTime.Now;
								m_header.LastAccessedDateTime = m_header.LastModifiedDateTime;
							}

							result = new ZipCryptoStream( stream, context.EncryptionPassword, (long) (uint) m_header.EncryptionKey, true );

							break;

						case EncryptionMethod.WinZipAes:

							Licenser.VerifyLicense( FeatureID.WinZipAes );

							result = new AesEncryptionStream( stream, context.EncryptionPassword, context.EncryptionStrength, true );

							break;

						default:
							throw new FileSystemInternalException( "Unexpected encryption method." );
					}
				}

				// Compression wraps the encryption stream, so data is compressed first and the
				// compressed bytes are then encrypted.
				if( context.CompressionMethod == CompressionMethod.LZMA )
				{
					m_header.UsesLZMAEndOfStreamMarker = true;
					// LZMA writes an end-of-stream marker, and the header flag records this for
					// readers.
					compressedStream = new CompressedStream( result, new ManagedLZMACompressor( context.CompressionLevel, LZMAHeaderType.Zip ) );
				}
				else
				{
					compressedStream = new CompressedStream( result, context.CompressionMethod, context.CompressionLevel );
				}
			}
			catch( Exception e )
			{
				// The outermost stream built so far is closed, which also closes what it wraps.
				// Otherwise the raw storage stream is closed directly.
				if( compressedStream != null )
				{
					compressedStream.Close();
				}
				else if( stream != null )
				{
					stream.Close();
				}

				// Compression engine errors are rewrapped as ZipIOException. All other exceptions
				// pass through unchanged.
				if( e is CompressionException )
					throw new ZipIOException( "An exception occurred in the compression engine.", m_zipHandler.LastZipFile, e );

				throw;
			}

			// Remove all unknown extra headers
			for( int i = m_header.ExtraHeaders.Count - 1; i >= 0; i-- )
			{
				ExtraHeader header = m_header.ExtraHeaders[ i ];

				if( !( header is UnknownExtraHeader ) )
				{
					if( ZipHandler.AvailableExtraHeaders.Find( header.Signature ) == null )
						m_header.ExtraHeaders.RemoveAt( i );
				}
			}

			return compressedStream;
		}



		public ZipHandler ZipHandler
		{
			get
			{
				return m_zipHandler;
			}
		}



		public override bool IsFolder
		{
			get
			{
				return m_header.IsFolder;
			}
		}



		public FileAttributes FileAttributes
		{
			get
			{
				return m_header.FileAttributes;
			}
			set
			{
				// The Directory bit must match the entry kind. Attributes can never turn a file
				// into a folder or a folder into a file.
				if( ( ( value & FileAttributes.Directory ) == 0 ) && this.IsFolder )
					throw new ArgumentException( "A folder can't be turned into a file." );

				if( 	( ( value & FileAttributes.Directory ) != 0 ) &&  ( !this.IsFolder ) )
					throw new ArgumentException( "A file can't be turn into a folder." );

				if( m_header.FileAttributes != value )
				{
					m_header.FileAttributes = value;

					// A folder whose metadata changed is marked persistent so that it keeps its
					// own entry in the archive.
					if( this.IsFolder )
						this.FolderPersistent = true;

					// Only a real change marks the header for rewriting. Setting the same value
					// again does nothing.
					RequiresUpdate();
				}
			}
		}



		public DateTime CreationDateTime
		{
			get
			{
				return m_header.CreationDateTime;
			}
			set
			{
				if( m_header.CreationDateTime != value )
				{
					m_header.CreationDateTime = value;

					if( IsFolder )
						FolderPersistent = true;

					RequiresUpdate();
				}
			}
		}



		public DateTime LastModifiedDateTime
		{
			get
			{
				return m_header.LastModifiedDateTime;
			}
			set
			{
				// When an encrypted file (CS) is opened and read in an archive using InfoZip and
				// if that file is written again with Xceed.Zip and the original header is still intact
				// because the archive is messed up and is now read only, then the original CRC Sums for example
				// are all 0 in the descriptor header. That's because in Xceed.Zip, we try to be smart. If the data for
				// a entry (such as dos attributes and so on) does not change, then we do nothing, we don't even
				// update the local header. Also, in Xceed Zip, when updating a CS encrypted entry header, we rewrite
				// the encryption key seed and adjust the local header appropriately.
				// Since the (stream) data DO change (because of the new CS encryption key),
				// we HAVE to update the descriptor header, but since the CRC, sizes etc are all 0 in the descriptor header,
				// and the UnzipReader of InfoZip checks those data before decrypting with it, IT DOES NOT EVEN attempt to
				// decrypt the entry. That's why we discard the user provided LastModifiedDateTime if the entry has been opened
				// for writing and that it uses a descriptor header.
				if( this.IsFolder ||
						!this.Encrypted ||
						( this.EncryptionMethod != EncryptionMethod.Compatible ) ||
						( m_header.HasDescriptorHeader == false ) )
				{
					this.SetLastModifiedDateTimeCore( value );
				}
			}
		}



		/// <summary>
		/// Sets the date with no encryption check, marks folders persistent, and flags the header
		/// for update only when the date changes.
		/// </summary>
		public void SetLastModifiedDateTimeCore( DateTime value )
		{
			if( m_header.LastModifiedDateTime != value )
			{
				m_header.LastModifiedDateTime = value;
				
				if( this.IsFolder )
					this.FolderPersistent = true;

				RequiresUpdate();
			}
		}



		/// <summary>
		/// When false, the compatible encryption path keeps the existing dates. It is reset to true
		/// each time a write stream closes.
		/// </summary>
		public bool TouchFile
		{
			get
			{
				return m_touchFile;
			}

			set
			{
				m_touchFile = value;
			}
		}



		public DateTime LastAccessDateTime
		{
			get
			{
				return m_header.LastAccessedDateTime;
			}
			set
			{
				if( m_header.LastAccessedDateTime != value )
				{
					m_header.LastAccessedDateTime = value;

					if( IsFolder )
						FolderPersistent = true;

					RequiresUpdate();
				}
			}
		}



		public Xceed.Compression.CompressionLevel CompressionLevel
		{
			get
			{
				return m_header.CompressionLevel;
			}
			set
			{
				m_header.CompressionLevel = value;
			}
		}



		public CompressionMethod CompressionMethod
		{
			get
			{
				return (CompressionMethod) m_header.CompressionMethod;
			}
			set
			{
				if( value == CompressionMethod.Deflated64 )
				{
					Licenser.VerifyLicense( FeatureID.Deflate64 );
				}
				else if( value == CompressionMethod.BWT ||
					value == CompressionMethod.BZip2 )
				{
					Licenser.VerifyLicense( FeatureID.BZip2_BWT );
				}
				else if( value == CompressionMethod.PPMd )
				{
					Licenser.VerifyLicense( FeatureID.PPMd );
				}

				// Same licence checks and checked cast as OpenWrite, so an unlicensed or
				// out-of-range method is never stored.
				m_header.CompressionMethod = (ZipCompressionMethod) ( checked( (ushort) ((int) value) ) );
			}
		}



		public uint Crc32
		{
			get
			{
				return m_header.Crc32;
			}
			set
			{
				m_header.Crc32 = value;
			}
		}



		public long CompressedSize
		{
			get
			{
				return m_header.CompressedSize;
			}
			set
			{
				m_header.CompressedSize = value;
			}
		}



		public long UncompressedSize
		{
			get
			{
				return m_header.UncompressedSize;
			}
			set
			{
				m_header.UncompressedSize = value;
			}
		}



		public string FileComment
		{
			get
			{
				return m_header.FileComment;
			}
			set
			{
				if( m_header.FileComment != value )
				{
					m_header.FileComment = value;

					if( IsFolder )
						FolderPersistent = true;

					RequiresUpdate();
				}
			}
		}



		public bool Encrypted
		{
			get
			{
				return m_header.Encrypted;
			}
		}



		public EncryptionMethod EncryptionMethod
		{
			get
			{
				return m_header.EncryptionMethod;
			}
		}



		public int EncryptionStrength
		{
			get
			{
				return m_header.EncryptionStrength;
			}
		}



		public bool FolderPersistent
		{
			get
			{
				return m_folderPersistent;
			}

			set
			{
				m_folderPersistent = value;
			}
		}

		public uint DiskNumber
		{
			get
			{
				return m_header.LocalHeaderDisk;
			}
		}

		public bool UsesTempFile
		{
			get
			{
				return ( m_tempFile != null );
			}
		}



		public ExtraHeaderList ExtraHeaders
		{
			get
			{
				return m_header.ExtraHeaders;
			}
		}



		public bool LanguageEncoding
		{
			get
			{
				return m_header.LanguageEncoding;
			}

			set
			{
				m_header.LanguageEncoding = value;
			}
		}



		public bool UnicodeOnNonASCIIOnly
		{
			get
			{
				return m_header.UnicodeOnNonASCIIOnly;
			}

			set
			{
				m_header.UnicodeOnNonASCIIOnly = value;
			}
		}



		/// <summary>
		/// Engine and I/O failures reach the caller as ZipIOException.
		/// </summary>
		public Stream OpenRead( FileSystemEventsSession session, FileShare share, string decryptionPassword )
		{
			try
			{
				return base.OpenRead( session, share, decryptionPassword );
			}
			catch( CompressionException e )
			{
				throw new ZipIOException( "An exception occurred in the compression engine.", m_zipHandler.LastZipFile,e );
			}
			catch( IOException e )
			{
				throw new ZipIOException( null, e );
			}
		}



		public Stream OpenWrite(
			FileSystemEventsSession session,
			FileShare share,
			CompressionMethod compressionMethod,
			CompressionLevel compressionLevel,
			string encryptionPassword,
			EncryptionMethod encryptionMethod,
			int encryptionStrength,
			TextEncoding textEncoding,
			UnicodeUsagePolicy unicodeUsagePolicy
			)
		{
			// The settings are gathered into a context object, which is passed through the base
			// class to OpenWrite and OnPreparingWriteStream.
			OpenWriteContext _context = new OpenWriteContext();
			_context.CompressionMethod = compressionMethod;
			_context.CompressionLevel = compressionLevel;
			_context.EncryptionPassword = encryptionPassword;
			_context.EncryptionMethod = encryptionMethod;
			_context.EncryptionStrength = encryptionStrength;

			_context.TextEncoding = textEncoding;
			_context.UnicodeUsagePolicy = unicodeUsagePolicy;

			return OpenWrite( session, _context );
		}



		/// <summary>
		/// Writes this entry's central header and updates the end header's totals. The first header
		/// written sets the central directory offset and disk.
		/// </summary>
		public void WriteCentralHeader( Stream stream, EndHeader endHeader )
		{
			if( stream == null )
				throw new ArgumentNullException( "stream" );

			if( endHeader == null )
				throw new ArgumentNullException( "endHeader" );

			uint diskFirst = m_zipHandler.CurrentDiskNumber;

			int sizeInBytes;
			long offset = m_header.WriteCentralHeader( stream, out sizeInBytes );

			if( endHeader.CentralHeadersTotal == 0 )
			{
				endHeader.CentralDirectoryOffset = offset;
				endHeader.CentralDiskNumber = m_zipHandler.CurrentDiskNumber;
			}
			else if( m_zipHandler.CurrentDiskNumber != diskFirst )
			{
				endHeader.CentralHeadersCurrentDisk = 0;
			}

			// The size and counters grow with every header written, so each entry must be written
			// exactly once per pass.
			endHeader.CentralDirectorySize += (ulong) sizeInBytes;
			endHeader.CentralHeadersCurrentDisk++;
			endHeader.CentralHeadersTotal++;
		}



		public void WriteLocalHeader( FileSystemEventsSession session, ZipStream stream )
		{
			try
			{
				// Folders and entries that are not compatible-encrypted never use a descriptor.
				// Only compatible-encrypted files keep one.
				if( this.IsFolder )
				{
					m_header.HasDescriptorHeader = false;
				}
				else
				{
					// infozip - undocumented! When encrypting archive with infozip, but not prompting for an encryption password at the end
					// (from that Wizard) then all encrypted entries are written with a local header - no descriptor. When decompressing these
					// encrypted entries, infozip cannot decrypt the encryption header, so exit "InvalidDecryptionPassword" regardless
					// of the supplied encryption password. We have the same problem here in Xceed.Zip, but we rely on the assumption
					// that the LocalHeaderWriting is only done once and that we always can follow up addition closely for writing the descriptor
					// after the local header. For now, all encrypted compatible entries must have a descriptor.
					// The problem only applies to the encrypted compatible mode of CS = Old way = Command line Windows Zip with WinZip encrypted archive.

					if( ( this.Encrypted == false ) || ( this.EncryptionMethod != EncryptionMethod.Compatible ) )
						m_header.HasDescriptorHeader = false;
				}

				// Remove all unknown extra headers
				for( int i = m_header.ExtraHeaders.Count - 1; i >= 0; i-- )
				{
					ExtraHeader header = m_header.ExtraHeaders[ i ];

					if( !( header is UnknownExtraHeader ) )
					{
						if( ZipHandler.AvailableExtraHeaders.Find( header.Signature ) == null )
							m_header.ExtraHeaders.RemoveAt( i );
					}
				}
			}
			catch( FileSystemIOException e )
			{
				throw new ZipIOException( m_zipHandler.LastZipFile, e );
			}
			catch( IOException e )
			{
				throw new ZipIOException( m_zipHandler.LastZipFile, e );
			}
		}



		/// <summary>
		/// Keeps the descriptor when the header cannot be patched in place: the stream is not
		/// seekable, the disk has changed, or the entry uses compatible encryption. Otherwise the
		/// descriptor is dropped and the state becomes NeedUpdate, so the local header is rewritten
		/// with the real CRC and sizes.
		/// </summary>
		public void WriteDescriptorHeader( Stream stream )
		{
			// The condition below applies for Compatible encryption mode so the check is
			// defensive programming in disguise (in case the encryption knowledge change)...
			if( m_header.HasDescriptorHeader &&
				( ( !stream.CanSeek ) ||
				( m_zipHandler.CurrentDiskNumber != m_header.LocalHeaderDisk ) ||
				( ( this.Encrypted ) && ( this.EncryptionMethod == EncryptionMethod.Compatible ) ) ) )
			{
				m_header.HasDescriptorHeader = true;
				m_header.State = StorageItemState.UpToDate;
			}
			else
			{
				if( m_header.HasDescriptorHeader )
				{
					m_header.HasDescriptorHeader = false;
					m_header.State = StorageItemState.NeedUpdate;
				}
				else
				{
					m_header.State = StorageItemState.UpToDate;
				}
			}
		}




		protected override void OnCreated()
		{
			DateTime now = DateTime.Now;

			// DateTime.MinValue means the dates were never set. In that case all three dates get
			// the same creation moment.
			if( this.LastModifiedDateTime == DateTime.MinValue )
			{
				this.LastModifiedDateTime = now;
				this.CreationDateTime = now;
				this.LastAccessDateTime = now;
			}

			if( this.IsFolder )
				this.FolderPersistent = true;

			base.OnCreated();
		}



		protected override void OnDeleted()
		{
			base.OnDeleted();
		}




		/// <summary>
		/// Deletion errors are swallowed, so cleanup never throws.
		/// </summary>
		public void ClearTempFile()
		{
			try
			{
				if( m_tempFile != null )
					m_tempFile.Delete();
			}
			catch( Exception )
			{
			}
		}



		/// <summary>
		/// The first call builds a template from the current name, for example "report.txt" becomes
		/// "report({0}).txt". Later calls give "report(1).txt", "report(2).txt" and so on.
		/// </summary>
		public void IncrementFullName()
		{
			// add a copyIndex identifier
			if( ++m_copyIndex == 1 )
			{
				// compute copy template "name({0})extension"
				string name = m_header.FileName;

				string extension = System.IO.Path.GetExtension( name );

				if( extension.Length > 0 )
					name = name.Substring( 0, name.Length - extension.Length );

				// The doubled braces keep a literal {0} placeholder in the template for the copy
				// index.
				m_copyTemplate = string.Format( "{0}({{0}}){1}", name, extension );
			}

			m_header.FileName = string.Format( m_copyTemplate, m_copyIndex.ToString() );
		}



		private void OnReadingFromStreamEvent( object sender, DataNotifyStreamArgs args )
		{
		}



		protected override void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
		{
			ItemHeader header = m_header;

			// WinZip AES doesn't use the Crc to authenticate the encryption password, instead it uses a separate authentication.
			// WinZip AES also does not use the crc32 for decrypting, so the crc is not computed for such entries.
			if( !( header.Encrypted && ( header.EncryptionMethod == EncryptionMethod.WinZipAes ) ) )
			{
				// The CRC is chained across calls by seeding each chunk with the running value,
				// starting from the zero set in OpenWrite.
				header.Crc32 = Crc32Stream.CalculateCrc32( args.Buffer, args.Offset, args.Count, header.Crc32 );
			}

			// The bytes counted here have not yet been compressed, so this total is the
			// uncompressed size.
			header.UncompressedSize += args.Count;
		}

		protected override void OnClosingWriteStream( NotifyStream stream, Stream storageStream )
		{
			this.TouchFile = true;
		}

		private class OpenWriteContext
		{
			public CompressionMethod CompressionMethod;
			public CompressionLevel CompressionLevel;
			public string EncryptionPassword;
			public EncryptionMethod EncryptionMethod;
			public int EncryptionStrength;
			public TextEncoding TextEncoding;
			public UnicodeUsagePolicy UnicodeUsagePolicy;
		}
	}
}
