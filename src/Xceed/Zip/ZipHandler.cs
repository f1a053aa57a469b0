/*
 * Manages one zip archive as a shared, reference-counted storage handler: a static table maps each
 * zip file to a single handler, handed out by GetZipHandler and released by RemoveZipHandler under
 * the table's lock. Reading goes through RawOpenRead, which reuses cached streams and, for
 * unseekable sources, an in-memory copy built by PrepareForReading; ReadEndHeader locates the
 * end-of-central-directory record and any Zip64 records. Writing starts with OpenWrite, which
 * copies the end header and may switch to the first split part through ChangeDisk, and ends with
 * Flush, which writes the central directory and end headers, renames or rekeys the main file and
 * deletes leftover parts. An optional self-extractor prefix is tracked as a special storage item
 * that is rewritten whenever the prefix reports a change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Xceed.Compression;
using Xceed.FileSystem;
using Xceed.Utils.Exceptions;
using Xceed.Utils.Storage;
using System.Threading;

using Xceed.Utils.Streams;
using Xceed.Zip.Sfx;


namespace Xceed.Zip
{
    #region ZipHandler

    /// <summary>
    /// The disk-number fields use UInt32.MaxValue to mean that no end header, and so no known disk,
    /// exists yet; several members test for that value before treating a disk number as real.
    /// </summary>
    internal sealed class ZipHandler : StorageHandler, IDisposable
    {
        #region Public methods

        #region Reference Management

        /// <summary>
        /// The AddRef and Release variants all map to the base class reference count without using
        /// the session, so modify and stream references count the same as plain ones.
        /// </summary>
        public void AddRef( FileSystemEventsSession session )
        {
            this.AddReference();
        }

        public void AddRefModify( FileSystemEventsSession session )
        {
            this.AddRef( session );
        }

        public void AddRefStream( FileSystemEventsSession session )
        {
            this.AddRef( session );
        }

        public void Release( FileSystemEventsSession session )
        {
            this.ReleaseReference();
        }

        public void ReleaseModify( FileSystemEventsSession session )
        {
            this.Release( session );
        }

        /// <summary>
        /// A stream is recycled only if RawOpenRead handed it out and it is still in the busy list,
        /// so a stream released twice, or one the handler never gave out, is not pushed onto the
        /// cache again; the reference is released in every case.
        /// </summary>
        public void ReleaseStream( FileSystemEventsSession session, Stream stream )
        {
            if( ( stream != null ) && m_busyStreams.Remove( stream ) )
                m_cachedStreams.Push( stream );

            this.Release( session );
        }

        #endregion
        
        #region Lock, Unlock

        /// <summary>
        /// Guards ChangeDisk against reentry: a second call while locked throws instead of nesting,
        /// and AllowStreams must follow each successful call.
        /// </summary>
        public void PreventStreams()
        {
            if( m_preventStreams )
                throw new FileSystemInternalException( "An attempt was made to lock the ZipHandler when it is already locked." );

            m_preventStreams = true;
        }

        /// <summary>
        /// Clears the lock set by PreventStreams; calling it when unlocked throws, which exposes
        /// unbalanced pairs.
        /// </summary>
        public void AllowStreams( bool reading )
        {
            if( !m_preventStreams )
                throw new FileSystemInternalException( "An attempt was made to unlock the ZipHandler when it is already unlocked." );

            try
            {
            }
            finally
            {
                m_preventStreams = false;
            }
        }

        #endregion

        #region Raw reading and writing

        /// <summary>
        /// Returns a read stream on the zip data, taking a stream reference first so the handler
        /// stays alive while the stream is in use; the caller gives it back with ReleaseStream.
        /// </summary>
        public Stream RawOpenRead( FileSystemEventsSession session )
        {
            this.AddRefStream( session );

            Stream stream = null;
            try
            {
                // With no cached stream, a fresh one is opened, preferring the in-memory copy made
                // for unseekable sources over the current zip file or part.
                if( m_cachedStreams.Count == 0 )
                {
                    if( m_cachedFile != null )
                    {
                        stream = m_cachedFile.OpenRead( session.Events, session.UserData );
                    }
                    else
                    {
                        stream = this.CurrentZipFile.OpenRead( session.Events, session.UserData );
                    }
                }
                else
                {
                    // Cached streams are reused last in, first out and may have been left at any
                    // position, so each one is rewound before it is handed out again.
                    stream = m_cachedStreams.Pop();
                    stream.Seek( 0, SeekOrigin.Begin );
                }
            }
            catch
            {
                // Undoes the AddRefStream above so the reference count stays balanced before the
                // failure is passed on.
                this.ReleaseStream( session, stream );
                throw;
            }

            // Hold all busy streams for out-of-order or multi-threaded reading
            m_busyStreams.Add( stream );

            return stream;
        }

        /// <summary>
        /// Records the zip file's size and last write time as the central directory is read; if
        /// either property throws, the failure is swallowed and the earlier values stay.
        /// </summary>
        public void OnReadingCentralDirectory( AbstractFile zipFile )
        {
            try
            {
                m_lastSize = zipFile.Size;
                m_lastWriteTime = zipFile.LastWriteDateTime;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prepares the handler for writing and returns the file to write into. When there is no
        /// end header yet, a blank one is made, the disk number is set to the sentinel and the
        /// recorded size is reset to 0. The end header is then replaced by a copy, so changes made
        /// while writing do not touch the instance read from the archive. A slave call never
        /// changes disk; otherwise a split or spanned archive moves to its first part through
        /// ChangeDisk.
        /// </summary>
        public AbstractFile OpenWrite( FileSystemEventsSession session, AbstractFile file, bool slave )
        {
            bool createEndHeader = ( m_endHeader == null );
            if( createEndHeader )
            {
                // Use a dummy instance to force rewriting of extra and offset.
                m_endHeader = new EndHeader();

                // First update
                m_currentDisk = UInt32.MaxValue;

                try
                {
                    m_lastSize = 0;
                    m_lastWriteTime = m_zipFile.LastWriteDateTime;
                }
                catch
                {
                }
            }

            // Check if the zip is spanned or written with a split size
            bool isSplit = ( this.SplitSize > 0 ) || ( ( this.CurrentDiskNumber > 0 ) && ( this.CurrentDiskNumber != UInt32.MaxValue ) );

            // Use a clone of the data to use for writing
            m_endHeader = new EndHeader( m_endHeader );

            // Example: for a brand new archive the sentinel set above keeps isSplit false unless
            // SplitSize is positive; for an archive read with its end header on disk 2, isSplit is
            // true even with SplitSize 0, and a non-slave call asks for disk 0 under the
            // configured naming format.
            if( ( !slave ) && isSplit )
            {
                m_activeSplitNameFormat = m_splitNameFormat;
                this.ChangeDisk( session as ZipEventsSession, 0, DiskRequiredReason.Updating );
            }
            else
            {
                // Non-split writes go straight to the given file, which counts as disk 0.
                m_currentFile = file;
                m_currentDisk = 0;
            }

            return m_currentFile;
        }

        /// <summary>
        /// Switches the current file to the part holding diskNumber (0-based) by raising the
        /// disk-required event, letting its handler confirm, replace or refuse the proposed file.
        /// On success the current file, main file and current disk all point at the new part.
        /// </summary>
        public void ChangeDisk( ZipEventsSession session, UInt32 diskNumber, DiskRequiredReason reason )
        {
            // Taken before the try so that, if the lock is already held, the finally below does
            // not release a lock owned by another call.
            PreventStreams();
            try
            {
                DiskRequiredAction action = DiskRequiredAction.Fail;
                // Without a naming format the proposed file can't be a real part name, so the
                // default is to fail unless disk 0 is asked for during an update, where the main
                // file itself is acceptable.
                if( ( m_activeSplitNameFormat != SplitNameFormat.None ) || ( ( reason == DiskRequiredReason.Updating ) && ( diskNumber == 0 ) ) )
                    action = DiskRequiredAction.Continue;

                // The event counts disks from 1: diskNumber 0 is offered as disk 1, and the
                // proposed file comes from GetSplitFile under the active naming format.
                DiskRequiredEventArgs diskRequiredEventArgs = new DiskRequiredEventArgs( reason, GetSplitFile( this.LastZipFile, this.LastDiskNumber, diskNumber, m_activeSplitNameFormat ), ( int ) ( diskNumber + 1 ), this.SplitSize, action );
                while( true )
                {
                    if( session != null )
                        session.OnDiskRequired( diskRequiredEventArgs );

                    // Example: reading a part whose file is missing, with no session, the first
                    // pass sets the action to Fail because the file doesn't exist and the second
                    // pass throws here. With a session, each pass raises the event again so its
                    // handler can supply another file.
                    if( diskRequiredEventArgs.Action == DiskRequiredAction.Fail )
                        throw new ZipIOException( "The required disk was not inserted or the required zip file part was not provided." );

                    // Only apply the new split size if it is different from the one currently being used.
                    if( diskRequiredEventArgs.SplitSize != m_splitSize )
                        m_splitSize = diskRequiredEventArgs.SplitSize;

                    // Only reading needs the part to exist already; updating or deleting accepts a
                    // file that may not exist yet.
                    if( ( reason == DiskRequiredReason.Reading ) && ( !diskRequiredEventArgs.ZipFile.Exists ) )
                    {
                        diskRequiredEventArgs.Action = DiskRequiredAction.Fail;
                    }
                    else
                    {
                        // These assignments run only once a file has been accepted, so a failure
                        // leaves the previous file and disk in place.
                        m_currentFile = diskRequiredEventArgs.ZipFile;
                        this.MainFile = diskRequiredEventArgs.ZipFile;
                        m_currentDisk = diskNumber;
                        break;
                    }
                }
            }
            finally
            {
                AllowStreams( ( reason == DiskRequiredReason.Reading ) );
            }
        }

        #endregion

        #region Item retrieval methods

        public ZipItemHandlerToken GetItemToken( string fullName )
        {
            return new ZipItemHandlerToken( this.GetItem( fullName, false ) as ZipItemHandler );
        }

        #endregion

        #region Handle exceptions

        /// <summary>
        /// Attaches context to an exception or wraps it. Null means the original exception may
        /// stand: a FileSystemException gets the zip file (for a ZipException) or the item filled
        /// in only when not already set, and public exceptions are left as they are.
        /// NotSupportedException becomes a FileSystemNotSupportedException and any other exception
        /// a FileSystemInternalException, both tied to the item.
        /// </summary>
        public static Exception PrepareException( Exception exception, FileSystemItem item, AbstractFile zipFile )
        {
            FileSystemException fsx = exception as FileSystemException;
            if( fsx != null )
            {
                ZipException zx = exception as ZipException;
                if( zx != null )
                {
                    if( zx.ZipFile == null )
                    {
                        zx.ZipFile = zipFile;
                    }
                }
                else if( fsx.Item == null )
                {
                    fsx.Item = item;
                }

                return null;
            }

            else if( exception is NotSupportedException )
            {
                return new FileSystemNotSupportedException( item, exception );
            }
            else if( exception.IsPublicException() )
            {
                return null;
            }
            else
            {
                return new FileSystemInternalException( item, exception );
            }
        }

        #endregion

        #region Manage zip handler creation
        /// <summary>
        /// Returns the handler for a zip file, creating and loading it on first use; each call that
        /// returns a handler counts as one reference that RemoveZipHandler must later release.
        /// Lookup, creation and loading all run under the table's lock, so concurrent calls for the
        /// same file end up with one shared instance.
        /// </summary>
        public static ZipHandler GetZipHandler( FileSystemEventsSession session, AbstractFile zipFile )
        {
            if( zipFile == null )
                throw new ArgumentNullException( "zipFile" );

            //Deduce the split name format now and remove the suffixes that no long need to be kept to lookup the table
            SplitNameFormat splitNameFormat = ZipHandler.DeduceSplitNameFormat( ref zipFile );

            Object syncObject;
            // DeduceSplitNameFormat may have replaced zipFile with the highest-numbered part, so
            // that file, not the one passed in, becomes the key; keys are compared through the
            // AbstractFile's own equality.
            Object key = zipFile;

            // Look up for a ZipHandler instance in the table.
            syncObject = ZipHandler.mg_zipHandlerTable.SyncRoot;
            System.Threading.Monitor.Enter( syncObject );

            try
            {
                if( ZipHandler.mg_zipHandlerTable.Contains( key ) )
                {
                    // An existing handler's count goes up; a new one starts at 1 from its field
                    // initializer, which covers this caller.
                    ZipHandler handler = ( ZipHandler )ZipHandler.mg_zipHandlerTable[ key ];

                    // Update reference count: one for us
                    handler.AddHandlerReference();
                    return handler;
                }

                // The handler goes into the table before Refresh runs, so other lookups of the
                // same key inside the lock find it; if Refresh throws, the entry is removed.
                ZipHandler newHandler = new ZipHandler( session, zipFile, splitNameFormat );

                // Insert it in the main table only first
                ZipHandler.mg_zipHandlerTable.Add( key, newHandler );

                // Refresh the storage
                try
                {
                    // Refresh runs while the table lock is held, so every other handler lookup,
                    // for any file, waits until this archive has been read.
                    newHandler.Refresh( session );
                }
                catch
                {
                    ZipHandler.mg_zipHandlerTable.Remove( key );
                    throw;
                }

                return newHandler;
            }
            finally
            {
                System.Threading.Monitor.Exit( syncObject );
            }
        }

        /// <summary>
        /// Adds a reference to a handler already obtained, checking only that some entry still
        /// exists under its LastZipFile key; the entry found is not compared with handler.
        /// </summary>
        public static ZipHandler GetZipHandler( ZipHandler handler )
        {
            if( handler == null )
                throw new ArgumentNullException( "handler" );

            Object syncObject;
            Object key = handler.LastZipFile;

            // Look up for a ZipHandler instance in the table.
            syncObject = ZipHandler.mg_zipHandlerTable.SyncRoot;
            System.Threading.Monitor.Enter( syncObject );

            try
            {
                // Validate that it is still in the master table!!!
                if( !ZipHandler.mg_zipHandlerTable.Contains( key ) )
                    throw new FileSystemInternalException( "Missing ZipHandler in main table." );

                // Always return this handler. There is no need to search for it.

                // Update reference count: one for us
                handler.AddHandlerReference();
                return handler;

            }
            finally
            {
                System.Threading.Monitor.Exit( syncObject );
            }
        }

        /// <summary>
        /// Moves the handler's table entry from oldZipFile to newZipFile after checking that
        /// oldZipFile maps to this same handler; the reference count is untouched. Flush calls it
        /// before LastZipFile changes, so later lookups keyed by LastZipFile still find the entry.
        /// </summary>
        public static void UpdateZipHandlerKey( ZipHandler handler, AbstractFile oldZipFile, AbstractFile newZipFile )
        {
            //This routine only assumes that the same ZipHandler exists in the hashtable always pointed by the old Zip to be reconfigured to be associated with the NEW Zip
            if( handler == null )
                throw new ArgumentNullException( "handler" );

            if( oldZipFile == null )
                throw new ArgumentNullException( "oldZipFile" );

            if( newZipFile == null )
                throw new ArgumentNullException( "newZipFile" );

            Object syncObject;
            Object key = oldZipFile;

            // Look up for a ZipHandler instance in the table.
            syncObject = ZipHandler.mg_zipHandlerTable.SyncRoot;
            System.Threading.Monitor.Enter( syncObject );

            try
            {
                // Go directly to the main table
                if( !ZipHandler.mg_zipHandlerTable.Contains( key ) )
                    throw new FileSystemInternalException( "Missing ZipHandler in main table." );

                ZipHandler tempHandler = (ZipHandler) ZipHandler.mg_zipHandlerTable[ key ];
                if( tempHandler != handler )
                    throw new FileSystemInternalException( "Invalid ZipHandler in main table." );

                // Remove and Add run under one lock, so no other lookup sees the handler missing
                // in between.
                ZipHandler.mg_zipHandlerTable.Remove( key );

                //Modify the key to the new Zip File
                key = newZipFile;

                //Add back the reference to the same ZipHandler but with the new full name
                ZipHandler.mg_zipHandlerTable.Add( key, handler );

            }
            finally
            {
                System.Threading.Monitor.Exit( syncObject );
            }
        }

        /// <summary>
        /// Releases one reference taken through GetZipHandler; the last release removes the entry
        /// and disposes the handler. A disposed handler returns at once, because reading its
        /// LastZipFile property would throw ObjectDisposedException.
        /// </summary>
        public static void RemoveZipHandler( ZipHandler handler )
        {
            if( handler == null )
                throw new ArgumentNullException( "handler" );

            if( handler.m_disposed )
                return;

            Object syncObject;
            Object key = handler.LastZipFile;

            // Look up for a ZipHandler instance in the table.
            syncObject = ZipHandler.mg_zipHandlerTable.SyncRoot;
            System.Threading.Monitor.Enter( syncObject );

            try
            {
                // Go directly to the main table
                if( !ZipHandler.mg_zipHandlerTable.Contains( key ) )
                    throw new FileSystemInternalException( "Missing ZipHandler in main table." );

                ZipHandler tempHandler = (ZipHandler) ZipHandler.mg_zipHandlerTable[ key ];
                if( tempHandler != handler )
                    throw new FileSystemInternalException( "Invalid ZipHandler in main table." );

                // NOTE: It is the responsibility of the caller to make sure that the ZipHandler is complete!

                // Check for references
                if( handler.ReleaseHandlerReference() )
                {
                    // Removal and disposal happen inside the lock, so a concurrent GetZipHandler
                    // cannot obtain this handler once its count has reached 0.
                    ZipHandler.mg_zipHandlerTable.Remove( key );

                    // Remove references the handler has
                    handler.Dispose();
                }
            }
            finally
            {
                System.Threading.Monitor.Exit( syncObject );
            }
        }

        /// <summary>
        /// Disposes every handler in the table whatever its reference count, then empties the
        /// table; handlers still held elsewhere then throw from every member that checks for
        /// disposal.
        /// </summary>
        public static void ClearZipHandlers()
        {
            if( ZipHandler.mg_zipHandlerTable != null )
            {
                Object syncObject;

                // Look up for a ZipHandler instance in the table.
                syncObject = ZipHandler.mg_zipHandlerTable.SyncRoot;
                System.Threading.Monitor.Enter( syncObject );

                try
                {
                    IEnumerator enumerator = ZipHandler.mg_zipHandlerTable.Values.GetEnumerator();
                    while( enumerator.MoveNext() )
                    {
                        ZipHandler handler = ( ZipHandler )enumerator.Current;
                        handler.Dispose();
                    }

                    // Clear the main table
                    ZipHandler.mg_zipHandlerTable.Clear();
                }
                finally
                {
                    System.Threading.Monitor.Exit( syncObject );
                }
            }
        }

        #endregion

        #region GetParentFullName static method

        // We can't share this one on the entire path because it would break the "LocalPath" symmetry.
        // No path checks are perforemd because, if it fails, it is an internal error.
        public static string GetParentFullName( string fullName )
        {
            string parentFullName;

            try
            {
                // Example: "\a\b\c.txt" gives directory "\a\b" and result "\a\b\"; a folder
                // "\a\b\" first loses its trailing separator and gives "\a\"; for "\a" the
                // directory "\" is trimmed to empty, giving "\" rather than a doubled separator.
                // Backslash is shown here; the code uses Path.DirectorySeparatorChar.
                parentFullName = Path.GetDirectoryName( fullName.TrimEnd( Path.DirectorySeparatorChar ) ).TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar;
            }
            catch( PathTooLongException ipx )
            {
                throw new FileSystemIOException( "The parent's full name is too long for item : " + fullName, null, ipx );
            }

            return parentFullName;
        }
        #endregion

        #region StorageHandler methods

        /// <summary>
        /// Factory overrides called by the base handler: the storage is a ZipStorage, and item
        /// handlers are ZipItemHandlers built from a header already read, from a full name, or for
        /// the root, whose name is the lone separator.
        /// </summary>
        protected override Storage CreateStorage( AbstractFile file )
        {
            return new ZipStorage( this, file );
        }

        /// <summary>
        /// The storage item is cast to ItemHeader, so any item passed here must be an ItemHeader or
        /// the cast throws.
        /// </summary>
        protected override StorageItemHandler CreateItemHandler( StorageItem item )
        {
            return new ZipItemHandler( this, ( ItemHeader )item );
        }

        protected override StorageItemHandler CreateItemHandler( string fullName , bool exists)
        {
            return new ZipItemHandler( this, fullName, exists );      
        }

        protected override StorageItemHandler CreateRootItemHandler()
        {
            return new ZipItemHandler( this, Path.DirectorySeparatorChar.ToString() );
        }

        public override void RenameItem( StorageItemHandler itemHandler, string currentFullName, string newFullName )
        {
            // Execute a general multi-level & folderness rename
            base.RenameItem( itemHandler, currentFullName, newFullName );
        }

        /// <summary>
        /// Wraps the stream the base prepares for reading the central directory in a
        /// ZipRefreshStream that carries its own BinaryReader.
        /// </summary>
        protected override Stream OnPreparingRefreshStream( FileSystemEventsSession session, FileShare share, Stream stream )
        {
            stream = base.OnPreparingRefreshStream( session, share, stream );

            // A zip file that can't seek, such as a zip inside a zip, is read from a copy in
            // memory made afresh.
            if( !stream.CanSeek )
            {
                // Clearing the cached copy and making this stream the only cached one, when the
                // cache was empty, has PrepareForReading copy this very stream into memory; the
                // read stream on that copy is then popped back. If other streams were already
                // cached, PrepareForReading opens the current zip file instead.
                m_cachedFile = null;
                m_cachedStreams.Push( stream );
                this.PrepareForReading();
                stream = m_cachedStreams.Pop();
            }

            ZipRefreshStream refreshStream = new ZipRefreshStream( session, ( ZipStorage )this.MainStorage, stream, false );

            // Let the BinaryReader wrap the ZipRefreshStream for better performance
            refreshStream.BinaryReader = new BinaryReader( refreshStream );

            return refreshStream;
        }

        #endregion StorageHandler methods

        #region Dirtiness property

        /// <summary>
        /// Dirty state, set to Dirty by the ZipComment setter when the comment changes; both
        /// accessors throw once the handler is disposed.
        /// </summary>
        public Dirtiness Dirty
        {
            get
            {
                this.CheckIfDisposed();
                return m_dirty;
            }
            set
            {
                this.CheckIfDisposed();
                m_dirty = value;
            }
        }
        #endregion

        #region CanSplit override

        public override bool CanSplit
        {
            get
            {
                // Splitting applies when a positive split size is set, spanning is allowed, or the
                // archive read already ends on a disk above 0; the UInt32.MaxValue sentinel is
                // excluded so it is not taken as a high disk.
                return ( ( m_splitSize > 0 ) || m_allowSpanning || ( ( this.LastDiskNumber > 0 ) && ( this.LastDiskNumber != UInt32.MaxValue ) ) );
            }
        }
        #endregion


		#region IDisposable Members

        /// <summary>
        /// Standard dispose pattern: the finalizer runs the same cleanup, and an explicit Dispose
        /// stops the finalizer from running.
        /// </summary>
        public void Dispose()
        {
            this.Dispose( true );

            GC.SuppressFinalize( this );
        }

        ~ZipHandler()
        {
            this.Dispose( false );
        }

        /// <summary>
        /// Runs at most once: it unhooks the prefix change handler, marks the prefix item Discarded
        /// and drops the stream caches, cached copy and end header. Members that call
        /// CheckIfDisposed throw afterwards.
        /// </summary>
        private void Dispose( bool disposing )
        {
            if( m_disposed )
                return;

            // Remove SfxPrefix event handling
            this.ClearSfxPrefix();

            m_cachedStreams = null;
            m_busyStreams = null;
            m_cachedFile = null;
            m_endHeader = null;

            m_disposed = true;
        }

		#endregion

		private void CheckIfDisposed()
		{
			if( m_disposed )
				throw new System.ObjectDisposedException( "ZipHandler", "Cannot access a disposed object." );
		}
        #endregion

        #region Private constructor

        /// <summary>
        /// Within this class only GetZipHandler creates handlers. The last and current file both
        /// start as the given zip file, the temp folder is the shared default, and the active
        /// naming format is the one deduced from existing file names, while the format for new
        /// writes stays None until set.
        /// </summary>
        private ZipHandler( FileSystemEventsSession session, AbstractFile zipFile, SplitNameFormat splitNameFormat )
            : base( zipFile )
        {
            if( zipFile == null )
                throw new ArgumentNullException( "zipFile" );

            m_zipFile = zipFile;
            m_currentFile = zipFile;
            m_tempFolder = mg_defaultTempFolder;
            m_activeSplitNameFormat = splitNameFormat;
        }
        #endregion

        #region Flush method
        /// <summary>
        /// Writes the whole central directory and end headers to stream, then makes the written
        /// file the archive's main file. The stream is closed when done, because closing the
        /// BinaryWriter closes its base stream. IO failures come back as ZipIOException for the zip
        /// file.
        /// </summary>
        public void Flush( FileSystemEventsSession session, Stream stream )
        {
            this.CheckIfDisposed();

            ZipEventsSession sessionZip = session as ZipEventsSession;

            try
            {
                // Only sets up the byte total for progress reporting when the session wants it; no
                // files are moved by this call.
                MoveFilesToKeep( session );

                // The last disk before writing, kept so parts beyond the new last disk can be
                // deleted afterwards.
                UInt32 lastDiskCopy = this.LastDiskNumber;

                // Overwriting the files always on the assumption that overwritten files
                // are not the ones being kept.
                SplitNameFormat activeSplitNameFormatCopy = m_activeSplitNameFormat;
                // New parts are named with the configured format; the previous active format is
                // saved for finding the old extra parts.
                m_activeSplitNameFormat = m_splitNameFormat;

                BinaryWriter writer = new BinaryWriter( stream );
                try
                {
                    WriteZipToStream( session, writer );
                }
                finally
                {
                    writer.Close();
                }

                // Under the two formats where the last part carries the main name, the file just
                // written is moved over the main zip file's name, replacing it.
                if( ( this.SplitNameFormat == Xceed.Zip.SplitNameFormat.PkZip ) ||
                    ( this.SplitNameFormat == Xceed.Zip.SplitNameFormat.WinZip ) )
                {
                    m_currentFile.MoveTo( m_zipFile, true );
                    m_currentFile = m_zipFile;
                }
                else
                {
                    // Any other format keeps the written file as the new main file; the table key
                    // must move first because it is the current LastZipFile, which the next line
                    // changes.
                    ZipHandler.UpdateZipHandlerKey( this, m_zipFile, m_currentFile );
                    m_zipFile = m_currentFile;
                    this.MainFile = m_currentFile;
                }

                // Example: an archive that ended on disk 4 and is rewritten to end on disk 2 gets
                // disks 3 and 4 requested with the Deleting reason and deleted under the old
                // naming format. Failures in requesting or deleting a part are ignored, leaving
                // that part behind, and the configured format is restored either way.
                if( ( this.LastDiskNumber < lastDiskCopy ) && ( lastDiskCopy != UInt32.MaxValue ) )
                {
                    m_activeSplitNameFormat = activeSplitNameFormatCopy;

                    try
                    {
                        for( UInt32 diskNumber = this.LastDiskNumber + 1; diskNumber <= lastDiskCopy; diskNumber ++ )
                        {
                            ChangeDisk( sessionZip, diskNumber, DiskRequiredReason.Deleting );

                            try
                            {
                                m_currentFile.Delete();
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        m_activeSplitNameFormat = m_splitNameFormat;
                    }
                }
            }
            catch( FileSystemIOException ipx )
            {
                throw new ZipIOException( m_zipFile, ipx );
            }
            catch( IOException iox )
            {
                throw new ZipIOException( m_zipFile, iox );
            }
        }
        #endregion

        /// <summary>
        /// Forgets the end header and disk number, using the sentinel, and drops the prefix before
        /// the base clears the rest, so the next OpenWrite builds a fresh end header as for a new
        /// archive.
        /// </summary>
        protected override void ResetContents()
        {
            m_endHeader = null;
            m_currentDisk = UInt32.MaxValue;

            // Remove SfxPrefix running instance 
            this.ClearSfxPrefix();

            base.ResetContents();
        }

        #region Private methods
        /// <summary>
        /// Works out the split naming scheme from which sibling files exist, and for one scheme
        /// swaps zipFile for its highest-numbered part. Example for "data.zip": if "data.z01"
        /// exists one format is returned; else if "data.zip.z01" exists the second; else if
        /// "data.z02" exists the third; otherwise None.
        /// </summary>
        private static SplitNameFormat DeduceSplitNameFormat( ref AbstractFile zipFile )
        {
            string rootName = Path.GetFileNameWithoutExtension( zipFile.Name );
            string extension = Path.GetExtension( zipFile.Name );

            // An extension of one character or none has no two-character prefix to build part
            // names from, so it gives None.
            if( extension.Length > 1 )
            {
                AbstractFolder parentFolder = zipFile.ParentFolder;

                if( parentFolder.GetFile( rootName + extension.Substring( 0, 2 ) + "01" ).Exists )
                {
                    return SplitNameFormat.WinZip;
                }
                else if( parentFolder.GetFile( zipFile.Name + extension.Substring( 0, 2 ) + "01" ).Exists )
                {
                    return SplitNameFormat.PkZip;
                }
                else
                {
                    AbstractFile file2 = parentFolder.GetFile( rootName + extension.Substring( 0, 2 ) + "02" );

                    if( file2.Exists )
                    {
                        // Try and get the largest index for the XceedActiveX format
                        bool pszFormatIsXceed = true;
                        // If the extension after its first two characters parses as a number, as
                        // with ".z05", zipFile is already a numbered part and is kept; with
                        // ".zip", "ip" fails to parse, the flag stays true and the highest part is
                        // searched for.
                        try
                        {
                            //If the original file did not end with "numeric digits", we should not end up here!!!
                            int index = Int32.Parse( extension.Substring( 2 ) );

                            pszFormatIsXceed = false;
                        }
                        catch
                        {
                        }

                        if( pszFormatIsXceed )
                        {
                            // Example: with "data.z02", "data.z03" and "data.z07" present, each
                            // name loses "data" plus two characters, leaving "02", "03" and "07",
                            // so "data.z07" with index 7 becomes zipFile. Names whose remainder is
                            // not a number, such as "data.zip" ("ip"), are skipped.
                            AbstractFile[] files = parentFolder.GetFiles( false, rootName + extension.Substring( 0, 2 ) + "*" );
                            int maxIndex = 2;
                            AbstractFile maxFile = file2;

                            foreach( AbstractFile file in files )
                            {
                                try
                                {
                                    int currentIndex = Int32.Parse( file.Name.Substring( rootName.Length + 2 ) );
                                    if( currentIndex > maxIndex )
                                    {
                                        maxIndex = currentIndex;
                                        maxFile = file;
                                    }
                                }
                                catch
                                {
                                    //should never throw if this intance got here with the PSZ naming format!!!
                                }
                            }

                            zipFile = maxFile;
                        }
                        return SplitNameFormat.XceedZipActiveX;
                    }
                }
            }

            return SplitNameFormat.None;
        }

        /// <summary>
        /// Finds and reads the end-of-central-directory record and, for Zip64 archives, the Zip64
        /// locator and end record, storing the result as the handler's end header and current disk.
        /// The stream must be readable and seekable, and it may be moved to another disk.
        /// </summary>
        internal EndHeader ReadEndHeader( BinaryReader reader, ZipStream stream )
        {
            CheckIfDisposed();

            if( reader == null )
                throw new ArgumentNullException( "reader" );

            if( stream == null )
                throw new ArgumentNullException( "stream" );

            if( !stream.CanRead )
                throw new ArgumentException( "The stream must be readable.", "stream" );

            if( !stream.CanSeek )
                throw new ArgumentException( "The stream must be seekable.", "stream" );

            // Read zip end header signature
            try
            {
                // The end record is searched for backward starting at the end of the stream; the
                // end header is then read through the same reader from where the search leaves the
                // stream.
                stream.Seek( 0, SeekOrigin.End );
                StreamSearcher searcher = new StreamSearcher( stream );

                // Attempt to find the signature for the end header
                if( !searcher.ReverseFind( ZipEndHeaders.EndHeaderSignature ) )
                    throw new InvalidZipStructureException( "The zip end header signature could not be found in the zip file.", m_zipFile );

                // hold the end header object, it is needed to access the central header portions
                m_endHeader = new EndHeader( reader );

                // hold the current disk here, this class relies mostly on the CurrentDiskNumber property (however, m_endHeader.CurrentDiskNumber should always be the same)
                m_currentDisk = m_endHeader.DiskNumber;

                // The Zip64 records are looked for only when the plain end header marks the
                // archive as Zip64, and only after the Zip64 license check; if the locator isn't
                // found, the plain end header is returned as read.
                if( m_endHeader.Zip64Format )
                {
                    // Verify the Zip64 license
                    Licenser.VerifyLicense( FeatureID.Zip64 );

                    //Attempt to find and then read the Zip64End Locator
                    if( searcher.ReverseFind( ZipEndHeaders.Zip64EndLocatorSignature, true ) )
                    {
                        // zip64 end of central dir
                        m_endHeader.ReadZip64EndLocator( reader );

                        if( m_endHeader.Zip64Format) //it must be Zip64Format
                        {
                            // The Zip64 end record can sit on another part than the end header, so
                            // the stream is moved to that disk before seeking to its offset.
                            if( m_endHeader.DiskNumber != m_endHeader.Zip64EndHeaderDiskNumber )
                                stream.ChangeDisk( m_endHeader.Zip64EndHeaderDiskNumber, DiskRequiredReason.Reading );

                            stream.Seek( m_endHeader.Zip64EndHeaderOffset, SeekOrigin.Begin );

                            // ReadBytes returns fewer than 4 bytes at the end of the stream, so
                            // both a short read and a wrong signature mean the record is not where
                            // the locator says.
                            byte[] zip64SignatureBuffer = reader.ReadBytes( 4 );
                            if( zip64SignatureBuffer.Length != 4 )
                                throw new InvalidZipStructureException( "Could not find a Zip64 End Header where one was expected.", m_zipFile );
                            if( BitConverter.ToInt32( zip64SignatureBuffer, 0 ) != ZipEndHeaders.Zip64EndHeaderSignature )
                                throw new InvalidZipStructureException( "Could not find a Zip64 End Header where one was expected.", m_zipFile );

                            //read the zip64 end header without the four signature we just checked
                            m_endHeader.ReadZip64EndHeader( reader );
                        } //Header.Zip64Format ok
                    }

                }

                return m_endHeader;
            }
            catch( FileSystemIOException ipx )
            {
                throw new ZipIOException( m_zipFile, ipx );
            }
            catch( IOException iox )
            {
                throw new ZipIOException( m_zipFile, iox );
            }

        }

        void MoveFilesToKeep( FileSystemEventsSession session )
        {
            ZipEventsSession zipSession = session as ZipEventsSession;

            if( ( zipSession != null ) && zipSession.Events.WantsGatheringZipContentByteProgression )
            {
                zipSession.InitializeTotalBytes( this.CountBytesToKeep() );
            }
        }

        /// <summary>
        /// Sums compressed sizes of existing entries that are not folders.
        /// </summary>
        long CountBytesToKeep()
        {
            long totalBytes = 0;

            foreach( ZipItemHandler itemHandler in this.ItemHandlers )
            {
                if( itemHandler.Exists )
                {
                    if( !itemHandler.IsFolder )
                        totalBytes += itemHandler.CompressedSize;
                }
            }

            return totalBytes;
        }

        /// <summary>
        /// Writes the central directory, the optional Zip64 end record and the end header through
        /// writer, recomputing the end header's values on the way. A ZipEventsSession is first
        /// given the item and byte totals from CalculateTotals.
        /// </summary>
        private void WriteZipToStream( FileSystemEventsSession session, BinaryWriter writer )
        {
            CheckIfDisposed();

            if( writer == null )
                throw new ArgumentNullException( "writer" );

            // Total values are recalculated in the local headers
            m_folderCount = 0;
            m_fileCount = 0;
            m_compressedSizeTotal = 0;
            m_uncompressedSizeTotal = 0;

            ZipEventsSession ezss = session as ZipEventsSession;

            try
            {
                if( ezss != null )
                {
                    //if the session wants totals
                    //with the new storage framework, we can find out quickly only
                    // the total number and ignore the sizes
                    CalculateTotals( out long totalItems, out long totalBytes );
                    ezss.InitializeTotalItems( totalItems );
                    ezss.InitializeTotalBytes( totalBytes );
                }

                // Write the spanning signature if the zip is spanned or if SplitSize is greater than 0.
                if( AllowSpanning || ( SplitSize > 0 ) )
                    writer.Write( ItemHeader.DescriptorSignature );

                // Fire the BuildingZipCompletion event
                if( ezss != null )
                    ezss.OnBuildingZipItemCompletion();


                // Normally OpenWrite has already made the end header; this covers a write without
                // it, which starts on disk 0.
                if( m_endHeader == null )
                {
                    m_endHeader = new EndHeader();
                    m_currentDisk = 0;
                }

                // Initial header data before writing the central directory
                // Bogus data is written in the header temporarily via the streams by the ZipItemHandler::WriteCentralHeader method
                // Values will be modified after WriteCentralDirectory call.
                m_endHeader.CentralDirectoryOffset = 0;
                m_endHeader.CentralDirectorySize = 0;
                m_endHeader.CentralDiskNumber = 0;
                m_endHeader.CentralHeadersCurrentDisk = 0;
                m_endHeader.CentralHeadersTotal = 0;


                // Write central directory counting all spanning, values for end header are calculated here too
                WriteCentralDirectory( writer );
                Stream writerStream = writer.BaseStream;


                // Update disk number
                m_endHeader.DiskNumber = this.CurrentDiskNumber;


                // The Zip64 end record goes at the current position; its disk and offset are
                // recorded before writing so they name where the record starts.
                if( m_endHeader.Zip64Format )
                {
                    Licenser.VerifyLicense( FeatureID.Zip64 );

                    //set these values for the Zip64 always since we don't know if it is really a Zip64End structure
                    m_endHeader.Zip64EndHeaderDiskNumber = this.CurrentDiskNumber;

                    //write at the current position
                    m_endHeader.Zip64EndHeaderOffset = writerStream.Position;

                    //no matter if the actual zip64 end structure ends up spanned, the current Position should not be the "last disk"
                    m_endHeader.WriteZip64EndHeader( writerStream );

                    // Handle the zip64 structure getting split on the last disk
                    if( m_endHeader.Zip64EndHeaderDiskNumber != this.CurrentDiskNumber )
                    {
                        // If writing carried the stream onto a new part, the record straddles two
                        // parts; it is rewritten from offset 0 with the disk set to the part it
                        // ended on. The rewrite must end on the same disk and at the same position
                        // as the first write, or an internal exception is thrown.
                        m_endHeader.Zip64EndHeaderDiskNumber = this.CurrentDiskNumber;
                        m_endHeader.CentralHeadersCurrentDisk = 0;
                        m_endHeader.Zip64EndHeaderOffset = 0;

                        //rewrite all the information, using the same BinaryWriter
                        long prevPosition = writer.BaseStream.Position;
                        writer.Seek( 0, SeekOrigin.Begin );

                        m_endHeader.WriteZip64EndHeader( writerStream );

                        if( ( m_endHeader.Zip64EndHeaderDiskNumber != this.CurrentDiskNumber ) ||
                            ( writerStream.Position != prevPosition ) )
                        {
                            throw new FileSystemInternalException( "The Zip64 ending header spanned on the last disk and could not be rewritten to the same position." );
                        }
                    }
                }

                // Write end header into the proper disk
                m_endHeader.DiskNumber = this.CurrentDiskNumber;
                m_endHeader.Offset = writerStream.Position;
                m_endHeader.WriteToStream( writerStream );

                //Handle the case where the normal end header may have been splitted
                if( m_endHeader.DiskNumber != this.CurrentDiskNumber )
                {
                    // Same handling for the plain end header: one split by a part boundary is
                    // rewritten from offset 0 on the last part, with its disk-entry count reset to
                    // 0, and must end where the first write ended.
                    m_endHeader.DiskNumber = this.CurrentDiskNumber;
                    m_endHeader.CentralHeadersCurrentDisk = 0;
                    m_endHeader.Offset = 0;

                    // Keep track of the write position
                    long prevPosition = writerStream.Position;

                    // Set the stream position
                    writer.Seek( 0, SeekOrigin.Begin );
                    m_endHeader.WriteToStream( writerStream );

                    if( ( m_endHeader.DiskNumber != this.CurrentDiskNumber ) ||
                        ( writerStream.Position != prevPosition ) )
                    {
                        throw new FileSystemInternalException( "The ending header spanned on the last disk and could not be rewritten to the same position." );
                    }
                }
            }
            catch( FileSystemIOException ipx )
            {
                throw new ZipIOException( m_zipFile, ipx );
            }
            catch( IOException iox )
            {
                throw new ZipIOException( m_zipFile, iox );
            }
        }

        /// <summary>
        /// Counts the entries the central directory will hold, existing files plus persisted
        /// folders, using the same filter as WriteCentralDirectory so the totals match what is
        /// written; compressed sizes of counted folders are added too.
        /// </summary>
        private void CalculateTotals( out long totalItems, out long totalBytes )
        {
            totalBytes = 0;
            totalItems = 0;

            foreach( ZipItemHandler itemHandler in this.ItemHandlers )
            {
                if( itemHandler.Exists &&
                    ( !itemHandler.IsFolder || itemHandler.FolderPersistent ) )
                {
                    totalItems++;
                    totalBytes += itemHandler.CompressedSize;
                }
            }
        }
       
        #endregion

        /// <summary>
        /// Each item handler writes its own central header and updates the end header's values;
        /// null and nonexistent entries and folders that aren't persisted are skipped.
        /// </summary>
        private void WriteCentralDirectory( BinaryWriter writer )
        {
            if( writer == null )
                throw new ArgumentNullException( "writer" );

            foreach( ZipItemHandler itemHandler in this.ItemHandlers )
            {
                // Ignore invalid and non-persistent folders in the root folder
                if( itemHandler != null && itemHandler.Exists &&
                     ( !itemHandler.IsFolder || itemHandler.FolderPersistent ) )
                {
                    // itemHandler.WriteCentralHeader always seekable (see ZipStorage::PrepareForUpdate)
                    itemHandler.WriteCentralHeader( writer.BaseStream, m_endHeader );
                }
            }
        }

        /// <summary>
        /// Writes the self-extractor prefix, if any, to stream; zipStream is the stream stack's zip
        /// stream. The arguments are checked even when there is no prefix, in which case nothing is
        /// written.
        /// </summary>
        private void WriteSfxPrefix( IZipStream zipStream, Stream stream )
        {
            if( zipStream == null )
                throw new ArgumentNullException( "zipStream" );

            if( stream == null )
                throw new ArgumentNullException( "stream" );

            if( !stream.CanWrite )
                throw new ArgumentException( "The stream must be writable.", "stream" );

            if( m_sfxPrefix == null )
                return;

            // Disable breaking in the zip stream until the sfx prefix is written
            zipStream.AllowBreak = false;

            try
            {
                m_sfxPrefix.WriteSfxPrefix( stream );
            }
            finally
            {
                // Re-enable breaking in the zip stream
                zipStream.AllowBreak = true;
            }
        }

        /// <summary>
        /// Unhooks the change handler and drops the prefix. The storage item is kept but marked
        /// Discarded, so a later SetSfxPrefix reuses it instead of building a new one. Removing a
        /// newly built delegate works because delegates compare by target and method.
        /// </summary>
        private void ClearSfxPrefix()
        {
            INotifyChanges notifyChanges = m_sfxPrefix;
            if( notifyChanges != null )
            {
                notifyChanges.Changed -= new ChangedEventHandler( SfxPrefixChanged );
            }

            m_sfxPrefix = null;

            // Disable the associated storage item
            if( m_sfxPrefixStorageItem != null )
                m_sfxPrefixStorageItem.State = StorageItemState.Discarded;
        }

        /// <summary>
        /// Hooks the prefix's change notification and creates the storage item on first use; a null
        /// prefix is stored without hooking anything. ClearSfxPrefix must run first, or the
        /// previous prefix stays hooked.
        /// </summary>
        internal void SetSfxPrefix( SfxPrefix prefix )
        {
            INotifyChanges notifyChanges = prefix;
            if( notifyChanges != null )
            {
                notifyChanges.Changed += new ChangedEventHandler( SfxPrefixChanged );
            }

            m_sfxPrefix = prefix;

            if( ( prefix != null ) && ( m_sfxPrefixStorageItem == null ) )
                m_sfxPrefixStorageItem = new SfxPrefixStorageItem( this );
        }

        /// <summary>
        /// Runs when the prefix reports a change: it marks the prefix item NeedUpdate and registers
        /// it with the main storage, holding a handler reference for the duration.
        /// </summary>
        private void SfxPrefixChanged( object sender, EventArgs e )
        {
            FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( this, null );

            this.AddReference();

            try
            {
                m_sfxPrefixStorageItem.State = StorageItemState.NeedUpdate;
                
                this.MainStorage.RequiresUpdate( m_sfxPrefixStorageItem );
            }
            finally
            {
                this.ReleaseReference( session );
            }
        }

        /// <summary>
        /// Builds the file for one part of a split archive, taking 0-based disk numbers and naming
        /// parts from 1. Example for "data.zip" with last disk 2 (three parts): disk 0 gives
        /// "data.z01" under one format and "data.zip.z01" under the other, and disk 2 returns
        /// "data.zip" itself for both. Under the third format disk 0 gives "data.zip" and disk 1
        /// "data.z02".
        /// </summary>
        private AbstractFile GetSplitFile( AbstractFile zipFile, UInt32 lastDiskNumber, UInt32 currentDiskNumber, SplitNameFormat splitNameFormat )
        {
            if( splitNameFormat == SplitNameFormat.None )
                return zipFile;

            string splitName = Path.GetFileNameWithoutExtension( zipFile.Name );
            string extension = Path.GetExtension( zipFile.Name );

            // A missing or one-character extension is treated as ".zip", so Substring(0, 2) below
            // always has two characters.
            if( ( extension == null ) || ( extension.Length < 2 ) )
                extension = ".zip";

            // With no end header, lastDiskNumber is UInt32.MaxValue and wraps to 0 here in the
            // default unchecked context; the test for 0 below then keeps the last-part shortcut
            // from firing.
            currentDiskNumber++;
            lastDiskNumber++;

            if( ( currentDiskNumber == 1 ) && ( splitNameFormat == SplitNameFormat.XceedZipActiveX ) )
            {
                splitName += ".zip";
            }
            else
            {
                if( ( lastDiskNumber != 0 ) && ( currentDiskNumber == lastDiskNumber ) )
                    if( ( splitNameFormat == SplitNameFormat.PkZip ) || ( splitNameFormat == SplitNameFormat.WinZip ) )
                        return zipFile;

                if( splitNameFormat == SplitNameFormat.PkZip )
                {
                    // Two digits run out after 99, so from part 100 on the number follows a dot:
                    // "data.zip.100" instead of "data.zip.z100".
                    if( currentDiskNumber > 99 )
                    {
                        splitName += extension + "." + currentDiskNumber.ToString( "D2" );
                    }
                    else
                    {
                        splitName += extension + extension.Substring( 0, 2 ) + currentDiskNumber.ToString( "D2" );
                    }
                }
                else
                {
                    // The other formats replace the extension's tail: ".zip" with part 5 gives
                    // "data.z05".
                    splitName += extension.Substring( 0, 2 ) + currentDiskNumber.ToString( "D2" );
                }

            }

            // Every part lives in the same folder as zipFile.
            AbstractFolder folder = zipFile.ParentFolder;
            return folder.GetFile( splitName );
        }

        /// <summary>
        /// Counts handler-table references, separately from the base class's storage reference
        /// count; it starts at 1 for the GetZipHandler call that creates the handler.
        /// </summary>
        private void AddHandlerReference()
        {
            m_referenceCount++;
        }

        /// <summary>
        /// Returns true when the last table reference is released; releasing past 0 throws instead
        /// of going negative.
        /// </summary>
        private bool ReleaseHandlerReference()
        {
            if( m_referenceCount == 0 )
                throw new FileSystemInternalException( "Invalid ZipHandler reference count." );

            return ( --m_referenceCount == 0 );
        }

        /// <summary>
        /// Makes sure a seekable read stream is on the cache. A seekable stream is cached as is; an
        /// unseekable one is copied into a new MemoryFile and a read stream on that copy is cached.
        /// Once a copy exists, later calls just open another read stream on it.
        /// </summary>
        private void PrepareForReading()
        {
            if( m_cachedFile == null )
            {
                Stream readStream = null;

                // We are grabbing the cached file from the m_cachedStreams table, since we don't
                // have the correct access unless we do so, and it will be pushed back in the queue for us
                // when we are called back from AllowStreams.
                if( m_cachedStreams.Count == 1 )
                {
                    readStream = m_cachedStreams.Pop();
                }
                else
                {
                    readStream = this.CurrentZipFile.OpenRead();
                }

                if( readStream.CanSeek )
                {
                    m_cachedStreams.Push( readStream );
                    return;
                }

                Stream writeStream = null;

                try
                {
                    m_cachedFile = new MemoryFile();
                    m_cachedFile.Create();

                    writeStream = m_cachedFile.OpenWrite( true );

                    if( !writeStream.CanSeek )
                        throw new FileSystemNotSupportedException( "Files created in the TempFolder must provide seekable streams.", this.TempFolder );

                    // The write stream is closed before the copy is reopened for reading.
                    StreamCopy.Copy( readStream, writeStream, -1 );
                    writeStream.Close();

                    writeStream = m_cachedFile.OpenRead();
                    m_cachedStreams.Push( writeStream );
                }
                catch
                {
                    // On failure the partial copy is closed and deleted and m_cachedFile reset, so
                    // a later call starts over; the source stream is closed in every case by the
                    // finally below.
                    if( writeStream != null )
                        writeStream.Close();

                    if( m_cachedFile != null )
                    {
                        if( m_cachedFile.Exists )
                            m_cachedFile.Delete();

                        m_cachedFile = null;
                    }
                    throw;
                }
                finally
                {
                    readStream.Close();
                }
            }
            else
            {
                Stream readStream = m_cachedFile.OpenRead();
                m_cachedStreams.Push( readStream );
            }
        }

        #region SfxPrefixStorageItem class

        /// <summary>
        /// Storage item standing for the self-extractor prefix; it has no name or key data and is
        /// only written, never read back.
        /// </summary>
        private class SfxPrefixStorageItem : StorageItem
        {
            #region Private data members

            // ZipHandler that owns this SfxPrefix item
            public ZipHandler Handler;

            #endregion

            #region Constructor
            public SfxPrefixStorageItem( ZipHandler handler )
                : base( new Key() )
            {
                if( handler == null )
                    throw new ArgumentNullException( "handler" );

                this.Handler = handler;
                // A new item starts UpToDate, so nothing is written until the prefix changes or is
                // set.
                this.State = StorageItemState.UpToDate;
            }
            #endregion

            #region Public properties

            /// <summary>
            /// Measures the prefix by writing it into a PositionedStream over Stream.Null, which
            /// discards the bytes; the size is the position after writing minus the position
            /// before, or 0 with no prefix.
            /// </summary>
            public override long CurrentHeaderSize
            {
                // Written without overhead
                get
                {
                    SfxPrefix prefix = this.Handler.SfxPrefix;
                    if( prefix != null )
                    {
                        long headerSize = 0;

                        Stream nullStream = new PositionedStream( Stream.Null );
                        try
                        {    
                            headerSize = nullStream.Position;
                            prefix.WriteSfxPrefix( nullStream );
                            headerSize = nullStream.Position - headerSize;
                        }
                        finally
                        {
                            nullStream?.Dispose();
                        }

                        return headerSize;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// The name is always empty and assignments are ignored.
            /// </summary>
            public override string FullName 
            {
                // Cannot be changed
                get
                {
                    return string.Empty;
                }
                set
                {
                }
            }

            public override bool RequiresUpdateOnMove 
            {
                get
                {
                    return false;
                }
            }

            public override bool AllowsUpdateInPlace 
            {
                get
                {
                    bool allowsUpdateInPlace = false;

                    // We allow changing SfxPrefix when there are only this SfxPrefix item
                    // and the file is empty
                    Storage storage = this.Location.Storage;
                    // In-place update is allowed only when the storage holds exactly one item.
                    if( storage.Items.Count == 1)
                    {
                        allowsUpdateInPlace = true;
                    }

                    return allowsUpdateInPlace;
                }
            }
            #endregion

            #region Private operations

            /// <summary>
            /// Reading the prefix through this item throws NotSupportedException, and skipping its
            /// data consumes 0 bytes.
            /// </summary>
            public override long ReadHeader( Stream source )
            {
                throw new NotSupportedException();
            }

            public override long SkipData( Stream source )
            {
                return 0;
            }

            /// <summary>
            /// Writes the prefix, if any, and marks the item UpToDate first, even when there is no
            /// prefix. The returned size comes from CurrentHeaderSize rather than from the bytes
            /// just written. dest must have an IZipStream somewhere in its stream stack.
            /// </summary>
            public override long WriteHeader( Stream dest )
            {
                SfxPrefix prefix = this.Handler.SfxPrefix;

                this.State = StorageItemState.UpToDate;

                if( prefix != null )
                {
                    //Obtain the actual IZipStream that the SfxPrefix needs
                    IZipStream zipStream = dest.Find<IZipStream>();
                    if( zipStream == null )
                        throw new ArgumentException( "stream must contain a IZipStream somewhere in the stack" );

                    long prevPos;
                    //Write out the SFX prefix, and determine size wrote out
                    prevPos = dest.Position;
                    this.Handler.WriteSfxPrefix( zipStream, dest );

                    long newHeaderSize = dest.Position - prevPos;

                    // Let's recalculate this always!
                    newHeaderSize = this.CurrentHeaderSize;
                    return newHeaderSize;
                }

                return 0;
            }
            #endregion

            #region Key class

            /// <summary>
            /// Example: setting Offset to 500 or DiskNumber to 3 still reads back 0.
            /// </summary>
            private class Key : StorageKey
            {
                // All overridden methods do nothing since the keys are not used
                public override long Offset
                {
                    get
                    {
                        return 0;
                    }
                    set
                    {
                    }
                }

                public override UInt32 DiskNumber
                {
                    get
                    {
                        return 0;
                    }
                    set
                    {
                    }
                }

                public Key()
                {
                }
            }
            #endregion
        }
        #endregion

        #region Data members

        private int m_referenceCount = 1;
        /// <summary>
        /// Last write time recorded when the central directory is read or a new end header is made;
        /// DateTime.MaxValue until then.
        /// </summary>
        private DateTime m_lastWriteTime = DateTime.MaxValue;
        /// <summary>
        /// Disk of the current file; UInt32.MaxValue while no end header exists.
        /// </summary>
        private UInt32 m_currentDisk = UInt32.MaxValue;

        // Encryption support
        private string m_defaultDecryptionPassword = string.Empty;
        private string m_defaultEncryptionPassword = string.Empty;
        private EncryptionMethod m_defaultEncryptionMethod = EncryptionMethod.Compatible;
        /// <summary>
        /// Key length in bits; the setter accepts only 128, 192 or 256.
        /// </summary>
        private int m_defaultEncryptionStrength = 256; // Bits

        // Compression support
        private CompressionMethod m_defaultCompressionMethod = CompressionMethod.Deflated;
        private CompressionLevel m_defaultCompressionLevel = CompressionLevel.Normal;

        //Cache of streams busy accross a lock
        private Stack<Stream> m_cachedStreams = new Stack<Stream>();

        //List of all streams busy accross a lock
        private List<Stream> m_busyStreams = new List<Stream>();

        #endregion

        #region Public properties

        #region Zip comment

        /// <summary>
        /// The archive comment kept in the end header, read as empty when there is none. Setting it
        /// creates an end header through OpenWrite if needed, and marks the handler dirty and in
        /// need of update only when the text changes.
        /// </summary>
        public string ZipComment
        {
            get
            {
                CheckIfDisposed();

				if( m_endHeader == null )
					return String.Empty;

                return m_endHeader.ZipComment;
            }
            set
            {
                CheckIfDisposed();

                FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( this, null );

                AddReference();

                try
                {
                    if( m_endHeader == null )
                    {
                        // slave is true, so this never switches parts, even for a split archive;
                        // the current file becomes the main file as disk 0.
                        this.OpenWrite( session, this.MainFile, true );
                    }

                    if( m_endHeader.ZipComment != value )
                    {
                        m_endHeader.ZipComment = value;
                        m_dirty = Dirtiness.Dirty;
                        this.RequiresUpdate();
                    }
                }
                finally
                {
                    this.ReleaseReference( session );
                }
            }
        }
        #endregion

        #region Decryption password

        // We can't use a SecureString here because some of the .NET
        // libraries we use only work with managed strings.
        // A SecureString is meant to be used only when immediately pinvoking
        // into unmanaged code and then destroyed. 
        public string DefaultDecryptionPassword
        {
            get
            {
                return m_defaultDecryptionPassword;
            }
            set
            {
                m_defaultDecryptionPassword = value;
            }
        }
        #endregion

        #region Encryption password

        // We can't use a SecureString here because some of the .NET
        // libraries we use only work with managed strings.
        // A SecureString is meant to be used only when immediately pinvoking
        // into unmanaged code and then destroyed. 
        public string DefaultEncryptionPassword
        {
            get
            {
                return m_defaultEncryptionPassword;
            }
            set
            {
                m_defaultEncryptionPassword = value;
            }
        }
        #endregion

        #region Encryption method

        public EncryptionMethod DefaultEncryptionMethod
        {
            get
            {
                return m_defaultEncryptionMethod;
            }
            set
            {
                // Enum.IsDefined rejects numeric values cast to EncryptionMethod that name no
                // member.
                if( !Enum.IsDefined( typeof( EncryptionMethod ), value ) )
                    throw new ArgumentException( "Unknown encryption method." );

                m_defaultEncryptionMethod = value;
            }
        }
        #endregion

        #region Encryption strength

        public int DefaultEncryptionStrength
        {
            get
            {
                return m_defaultEncryptionStrength;
            }
            set
            {
                switch( value )
                {
                    case 128:
                    case 192:
                    case 256:
                        m_defaultEncryptionStrength = value;
                        break;

                    default:
                        throw new ArgumentException( "Invalid encryption strength. Possible values are 128, 192 and 256." );
                }
            }
        }
        #endregion

        #region Compression method

        public CompressionMethod DefaultCompressionMethod
        {
            get
            {
                return m_defaultCompressionMethod;
            }
            set
            {
                // Some methods need a license feature, checked before the value is stored.
                if( value == CompressionMethod.Deflated64 )
                    Licenser.VerifyLicense( FeatureID.Deflate64 );
                else if( ( value == CompressionMethod.BWT ) || ( value == CompressionMethod.BZip2 ) )
                    Licenser.VerifyLicense( FeatureID.BZip2_BWT );
                else if( value == CompressionMethod.PPMd )
                    Licenser.VerifyLicense( FeatureID.PPMd );

                m_defaultCompressionMethod = value;
            }
        }
        #endregion

        #region Compression level

        public CompressionLevel DefaultCompressionLevel
        {
            get
            {
                return m_defaultCompressionLevel;
            }
            set
            {
                m_defaultCompressionLevel = value;
            }
        }
        #endregion

        #region Text encoding

        public TextEncoding DefaultTextEncoding
        {
            get
            {
                return m_defaultTextEncoding;
            }
            set
            {
                m_defaultTextEncoding = value;
            }
        }
        private TextEncoding m_defaultTextEncoding = TextEncoding.Default;
        #endregion

        #region Unicode usage policy

        public UnicodeUsagePolicy DefaultUnicodeUsagePolicy
        {
            get
            {
                return m_defaultUnicodeUsagePolicy;
            }
            set
            {
                m_defaultUnicodeUsagePolicy = value;
            }
        }
        private UnicodeUsagePolicy m_defaultUnicodeUsagePolicy = UnicodeUsagePolicy.UseWhenAvailable;
        #endregion

        #region Zip statistics

        /// <summary>
        /// Totals reset to 0 at the start of each WriteZipToStream.
        /// </summary>
        public int FolderCount
        {
            get
            {
                CheckIfDisposed();
                return m_folderCount;
            }
        }

        public int FileCount
        {
            get
            {
                CheckIfDisposed();
                return m_fileCount;
            }
        }

        public long CompressedSizeTotal
        {
            get
            {
                CheckIfDisposed();
                return m_compressedSizeTotal;
            }
        }

        public long UncompressedSizeTotal
        {
            get
            {
                CheckIfDisposed();
                return m_uncompressedSizeTotal;
            }
        }
        #endregion

        #region Sfx Prefix

        /// <summary>
        /// The self-extractor prefix. Assigning a different instance unhooks the old one, hooks the
        /// new one and asks the main storage to update the prefix item; with a null value the item
        /// keeps the Discarded state set by ClearSfxPrefix when it is passed on.
        /// </summary>
        public Sfx.SfxPrefix SfxPrefix
        {
            get
            {
                CheckIfDisposed();
                return m_sfxPrefix;
            }
            set
            {
                CheckIfDisposed();

                FileSystemEventsSession session = FileSystemEvents.Empty.CreateSession( this, null );

                AddReference();

                try
                {
                    if( m_sfxPrefix != value )
                    {
                        ClearSfxPrefix();
                        SetSfxPrefix( value );

                        // The item exists only once some prefix has been set, so clearing a prefix
                        // that never existed requests no update.
                        if( m_sfxPrefixStorageItem != null )
                        {
                            if( value != null )
                                m_sfxPrefixStorageItem.State = StorageItemState.NeedUpdate;

                            this.MainStorage.RequiresUpdate( m_sfxPrefixStorageItem );
                        }
                    }
                }
                finally
                {
                    this.ReleaseReference( session );
                }
            }
        }
        #endregion

        Sfx.SfxPrefix m_sfxPrefix = null;
        SfxPrefixStorageItem m_sfxPrefixStorageItem = null;
        long m_splitSize = 0;
        SplitNameFormat m_splitNameFormat = SplitNameFormat.None;
        SplitNameFormat m_activeSplitNameFormat = SplitNameFormat.None;
        bool m_allowSpanning = false;

        /// <summary>
        /// Bytes per part, where 0 means no splitting. Nonzero values need the spanning license,
        /// checked before the disposal check; negative values are rejected.
        /// </summary>
        public long SplitSize
        {
            get
            {
                CheckIfDisposed();
                return m_splitSize;
            }
            set
            {
                if( value != 0 )
                    Licenser.VerifyLicense( FeatureID.Spanning );

                CheckIfDisposed();

                if( value < 0 )
                    ExceptionThrower.ThrowArgumentOutOfRangeException( "SplitSize", value, "The split size cannot be less than zero." );

                m_splitSize = value;
            }
        }

        /// <summary>
        /// Naming format for parts written from now on; the format deduced when the archive was
        /// opened is kept separately as the active one.
        /// </summary>
        public SplitNameFormat SplitNameFormat
        {
            get
            {
                CheckIfDisposed();
                return m_splitNameFormat;
            }
            set
            {
                CheckIfDisposed();

                if( !Enum.IsDefined( typeof( SplitNameFormat ), value ) )
                    throw new ArgumentException( "Unknown split name format value.", "SplitNameFormat" );

                m_splitNameFormat = value;
            }
        }

        /// <summary>
        /// Enabling spanning needs the same license as a nonzero split size; turning it off needs
        /// none.
        /// </summary>
        public bool AllowSpanning
        {
            get
            {
                CheckIfDisposed();
                return m_allowSpanning;
            }
            set
            {
                if( value )
                    Licenser.VerifyLicense( FeatureID.Spanning );

                CheckIfDisposed();
                m_allowSpanning = value;
            }
        }

        #region Zip file

        /// <summary>
        /// The file or part now read or written, which ChangeDisk and Flush change.
        /// </summary>
        public AbstractFile CurrentZipFile
        {
            get
            {
                CheckIfDisposed();
                return m_currentFile;
            }
        }

        public UInt32 CurrentDiskNumber
        {
            get
            {
                CheckIfDisposed();
                return m_currentDisk;
            }
        }

        /// <summary>
        /// The main zip file, which is also the handler's key in the table.
        /// </summary>
        public AbstractFile LastZipFile
        {
            get
            {
                CheckIfDisposed();
                return m_zipFile;
            }
        }

        /// <summary>
        /// Disk of the end header, i.e. the last part; UInt32.MaxValue when no end header is
        /// loaded.
        /// </summary>
        public UInt32 LastDiskNumber
        {
            get
            {
                CheckIfDisposed();

                if( m_endHeader == null )
                    return UInt32.MaxValue;

                return m_endHeader.DiskNumber;
            }
        }
        #endregion

        #region Extra headers

        /// <summary>
        /// Every extra header type the handler knows, shared by all handlers.
        /// </summary>
        public static ExtraHeaderList AvailableExtraHeaders
        {
            get
            {
                return mg_availableExtraHeaders;
            }
        }

        // These headers have to be in this order for the zip DiskRequired dialogbox to be displayed properly when reading zip in RemoveMedia OpenOptions mode
        public static ExtraHeaderList DefaultExtraHeaders
        {
            // Once extra headers aren't licensed, the shared default list is emptied for good, so
            // every later caller gets an empty list.
            get
            {
                // We do not add any ExtraHeader if there is no valid license!
                if( ( mg_defaultExtraHeaders.Count > 0 ) && !Licenser.AllowExtraHeaders )
                    mg_defaultExtraHeaders.Clear();

                return mg_defaultExtraHeaders;
            }
        }
        #endregion

        #endregion

        #region Private properties

        private bool m_disposed = false;

        /// <summary>
        /// Set by PreventStreams for the duration of ChangeDisk.
        /// </summary>
        private bool m_preventStreams = false;

        #region Zip File (last, current)

        /// <summary>
        /// Main archive file and key of this handler in the table.
        /// </summary>
        private AbstractFile m_zipFile = null;

        /// <summary>
        /// In-memory copy of an unseekable source; while set, RawOpenRead and PrepareForReading
        /// read from it.
        /// </summary>
        private AbstractFile m_cachedFile = null;

        /// <summary>
        /// The current part, or the main file when the archive isn't split.
        /// </summary>
        private AbstractFile m_currentFile = null;
        #endregion

        #region LastWriteTime

        /// <summary>
        /// Size recorded when the central directory is read; reset to 0 when a new end header is
        /// made.
        /// </summary>
        private long m_lastSize;
        #endregion

        #region Dirtiness
        private Dirtiness m_dirty = Dirtiness.None;
        #endregion

        #region EndHeader
        /// <summary>
        /// Null until the archive is read or a write starts; OpenWrite replaces it with a copy for
        /// writing.
        /// </summary>
        private EndHeader m_endHeader = null;
        #endregion

        #region Zip content
        private int m_folderCount = 0;
        private int m_fileCount = 0;
        private long m_compressedSizeTotal = 0;
        private long m_uncompressedSizeTotal = 0;
        #endregion
        #endregion

        #region Static variables

        /// <summary>
        /// The system temp folder, given to each new handler as its temp folder.
        /// </summary>
        private readonly static AbstractFolder mg_defaultTempFolder = new DiskFolder( Path.GetTempPath() );

        private AbstractFolder m_tempFolder = null;

        private readonly static ExtraHeaderList mg_availableExtraHeaders = new ExtraHeaderList();
        private readonly static ExtraHeaderList mg_defaultExtraHeaders = new ExtraHeaderList();

        /// <summary>
        /// Maps each zip file to its one handler; every access in this class locks the table's
        /// SyncRoot.
        /// </summary>
        private static HybridDictionary mg_zipHandlerTable = new HybridDictionary();
        #endregion

        #region Static constructor

        /// <summary>
        /// Builds the two shared lists from the same header instances: seven available types, of
        /// which four go into the default list.
        /// </summary>
        static ZipHandler()
        {
            UnicodeExtraHeader unicodeExtraHeader = new UnicodeExtraHeader();
            FileTimesExtraHeader timesExtraHeader = new FileTimesExtraHeader();
            ExtendedTimeStampExtraHeader extendedTimeStampExtraHeader = new ExtendedTimeStampExtraHeader();
            Zip64ExtraHeader zip64ExtraHeader = new Zip64ExtraHeader();
            AesExtraHeader aesExtraHeader = new AesExtraHeader();

            // New encoding extra headers
            UTF8FilenameExtraHeader unicodeFileNameExtraHeader = new UTF8FilenameExtraHeader();
            UTF8CommentExtraHeader unicodeCommentExtraHeader = new UTF8CommentExtraHeader();

            mg_availableExtraHeaders.Add( unicodeExtraHeader );
            mg_availableExtraHeaders.Add( timesExtraHeader );
            mg_availableExtraHeaders.Add( extendedTimeStampExtraHeader );
            mg_availableExtraHeaders.Add( zip64ExtraHeader );
            mg_availableExtraHeaders.Add( aesExtraHeader );
            mg_availableExtraHeaders.Add( unicodeFileNameExtraHeader );
            mg_availableExtraHeaders.Add( unicodeCommentExtraHeader );

            mg_defaultExtraHeaders.Add( unicodeExtraHeader );
            mg_defaultExtraHeaders.Add( timesExtraHeader );

            mg_defaultExtraHeaders.Add( unicodeFileNameExtraHeader );
            mg_defaultExtraHeaders.Add( unicodeCommentExtraHeader );
        }
        #endregion
    }
    #endregion
}
