/*
 * Tracks one file or folder item of a storage-backed file system: whether it exists, its full
 * name, and a case-insensitive map of child handlers keyed by full name. Create, Delete, OpenRead,
 * OpenWrite and RenameTo wrap their work in Handler.AddReference and ReleaseReference.
 * RequiresUpdate marks the item's storage record NeedUpdate or Discarded. Streams come from
 * Item.Location.Storage and pass through virtual hooks that subclasses override. A write stream is
 * wrapped in a NotifyStream whose close event disposes the storage stream and clears the
 * single-writer flag, while renames cascade recursively through the children.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Xceed.FileSystem;
using Xceed.Utils.Streams;

namespace Xceed.Utils.Storage
{
    internal abstract class StorageItemHandler
    {
        /// <summary>
        /// Not set by the handler-and-flag constructor, so a subclass using that constructor has to
        /// assign it before FullName, Item, Persistent or StorageOffset are read.
        /// </summary>
        protected StorageItem m_item;
        /// <summary>
        /// True when built from an existing StorageItem, otherwise chosen by the caller; Create
        /// sets it and Delete clears it.
        /// </summary>
        private bool m_exists;
        private StorageHandler m_handler;

        /// <summary>
        /// Keys compare ordinally ignoring case, so "A.txt" and "a.TXT" are the same child and
        /// AddChild replaces one with the other.
        /// </summary>
        private SortedList<string, StorageItemHandler> m_children =
          new SortedList<string, StorageItemHandler>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Duplicate-name state filled on the first GetNextUniqueFullName call; m_duplicateIndex of
        /// 0 means not yet filled, and later calls resume from the stored index and possibly
        /// shortened name.
        /// </summary>
        private string m_duplicatePath;
        private string m_duplicateName;
        private string m_duplicateExtension;
        private int m_duplicateIndex;

        /// <summary>
        /// Allows one open write stream at a time; cleared when that stream closes or its opening
        /// fails.
        /// </summary>
        private bool m_openForWriting;


        // Constructors
        protected StorageItemHandler( StorageHandler handler, StorageItem item )
        {
            if( handler == null )
                throw new ArgumentNullException( "handler" );
            if( item == null )
                throw new ArgumentNullException( "item" );

            m_handler = handler;
            m_item = item;
            m_exists = true;
        }

        protected StorageItemHandler( StorageHandler handler, bool exists )
        {
            if( handler == null )
                throw new ArgumentNullException( "handler" );

            m_handler = handler;
            m_exists = exists;
        }


        // Properties

        public abstract bool IsFolder
        {
            get;
        }

        public bool Exists
        {
            get
            {
                return m_exists;
            }
        }

        public string FullName
        {
            get
            {
                return m_item.FullName;
            }
        }

        public StorageHandler Handler
        {
            get
            {
                return m_handler;
            }
        }

        public abstract bool IsRootFolder
        {
            get;
        }

        public StorageItem Item
        {
            get
            {
                return m_item;
            }
        }

        public string Name
        {
            get
            {
                // The trailing separator is trimmed first so a folder name such as "\a\b\" yields
                // "b" instead of an empty string.
                return Path.GetFileName(
                  FullName.TrimEnd( Path.DirectorySeparatorChar ) );
            }
        }

        public virtual string ParentFullName
        {
            get
            {
                return GetParentFullName( FullName );
            }
        }

        public bool Persistent
        {
            get
            {
                // An item counts as persistent once its location refers to a Storage; items not
                // yet written have none.
                return ( Item.Location.Storage != null );
            }
        }

        public long StorageOffset
        {
            get
            {
                return m_item.Location.Offset;
            }
        }


        // Methods

        public static string GetParentFullName( string fullName )
        {
            try
            {
                // With "\" as separator, "\a\b\" is trimmed to "\a\b", its directory is "\a", and
                // the result gets one trailing separator: "\a\".
                return Path.GetDirectoryName(
                  fullName.TrimEnd( Path.DirectorySeparatorChar ) ).
                  TrimEnd( Path.DirectorySeparatorChar ) + Path.DirectorySeparatorChar;
            }
            catch( PathTooLongException e )
            {
                throw new FileSystemIOException(
                  "The parent's full name is too long for item : " + fullName,
                  null, e);
            }
        }

        public void AddChild( StorageItemHandler child )
        {
            string key = child.FullName;

            // When a child with the same key exists, a persistent one is marked Discarded so its
            // stored record is dropped, then it is replaced by the new handler.
            if( m_children.ContainsKey( key ) )
            {
                StorageItemHandler item = m_children[ key ];

                if( item.Persistent )
                    item.Item.State = StorageItemState.Discarded;

                m_children.Remove( key );
            }

            m_children.Add( key, child );
        }

        /// <summary>
        /// Appends to the caller's list in key order; with onlyExisting false, deleted or
        /// not-yet-created children are included too.
        /// </summary>
        public void GetChildItems( List<StorageItemHandler> childItems, bool onlyExisting )
        {
            foreach( StorageItemHandler child in m_children.Values )
            {
                if( !onlyExisting || child.Exists )
                    childItems.Add( child );
            }
        }

        public void Create()
        {
            if( Exists )
                throw new FileSystemInternalException( "Trying to create an already existing item." );

            // m_exists is set before OnCreated so the hook and RequiresUpdate see an existing
            // item; it is reset to false if either throws.
            Handler.AddReference();

            try
            {
                m_exists = true;
                OnCreated();
                RequiresUpdate();
            }
            catch
            {
                m_exists = false;
                throw;
            }
            finally
            {
                Handler.ReleaseReference();
            }
        }

        public void Delete()
        {
            if( !Exists )
                throw new FileSystemInternalException( "Trying to delete a non-existing item." );

            Handler.AddReference();

            try
            {
                // Cleared before OnDeleted so RequiresUpdate takes its Discarded branch for a
                // persistent item.
                m_exists = false;
                OnDeleted();
                RequiresUpdate();
            }
            finally
            {
                Handler.ReleaseReference();
            }
        }

        public void ForceFullName( string fullName )
        {
            Item.FullName = fullName;
        }

        /// <summary>
        /// Example: "\d\report.txt" gives path "\d\", name "report" and format "{{{0}}}.txt", so
        /// the first candidate is "\d\report{2}.txt". A name already taken moves on to the next
        /// index; a free name that is too long loses its last base-name character and is retried
        /// with the same suffix, until the base name is empty and an exception is thrown.
        /// </summary>
        public string GetNextUniqueFullName()
        {
            if( m_duplicateIndex == 0 )
            {
                int index = FullName.LastIndexOf( Path.DirectorySeparatorChar );

                m_duplicatePath =
                  FullName.Substring( 0, index + 1 );

                m_duplicateName =
                  Path.GetFileNameWithoutExtension( Name );

                // The doubled braces make String.Format emit literal braces around the index, as
                // in "{2}".
                m_duplicateExtension =
                  @"{{{0}}}" + Path.GetExtension( Name );

                m_duplicateIndex = 2;
            }

            while( true )
            {
                // Post-increment, so the index stays advanced across calls and a later call begins
                // with the next number.
                string suffix = String.Format( m_duplicateExtension, m_duplicateIndex++ );

                while( true )
                {
                    string fileName = m_duplicateName + suffix;

                    if( !Handler.NewFileNameUnique( m_duplicatePath + fileName ) )
                        break;

                    if( !FullNameTooLong( m_duplicatePath, fileName ) )
                        return m_duplicatePath + fileName;

                    if( m_duplicateName.Length == 0 )
                        throw new FileSystemNotSupportedException( "Duplicate filename too long.", null );

                    m_duplicateName =
                      m_duplicateName.Substring( 0, m_duplicateName.Length - 1 );
                }
            }
        }

        public virtual Stream OpenRead( FileSystemEventsSession session, FileShare share )
        {
            return OpenRead( session, share, null );
        }

        public virtual Stream OpenRead( FileSystemEventsSession session, FileShare share, object context )
        {
            if( !Exists )
                throw new FileSystemInternalException( "Trying to open a non-existing item." );

            // Empty items return Stream.Null without touching storage, hooks or the reference
            // count.
            if( Item.Location.DataSize == 0 )
                return Stream.Null;

            Handler.AddReference();

            try
            {
                OnPreparingStorageOpenRead( session, share, context );

                Stream storageStream = Item.Location.Storage.OpenRead( session, Item, session );
                {
                    try
                    {
                        // If the hook throws, the storage stream is closed here; otherwise the
                        // caller owns the returned stream.
                        return OnPreparingReadStream( session, share, storageStream, context );
                    }
                    catch
                    {
                        storageStream.Close();
                        throw;
                    }
                }
            }
            finally
            {
                Handler.ReleaseReference();
            }
        }

        public virtual Stream OpenWrite( FileSystemEventsSession session )
        {
            return OpenWrite( session, null );
        }

        public virtual Stream OpenWrite( FileSystemEventsSession session, object context )
        {
            if( !Exists )
                throw new FileSystemInternalException( "Trying to open a non-existing item." );

            // Only one write stream per handler; a second OpenWrite before the first is closed
            // throws.
            if( m_openForWriting )
                throw new FileSystemNotSupportedException( "Cannot open this file for writing more than once.", null );

            Handler.AddReference();
            RequiresUpdate();

            try
            {
                Stream storageStream = Item.Location.Storage.OpenWrite( session, Item, null );
                {
                    // Set only after the storage stream was opened, so a failed open leaves the
                    // flag clear.
                    m_openForWriting = true;

                    try
                    {
                        // Hooks receive the storage stream wrapped, and may return another stream
                        // built on it.
                        Stream stream = new PassThroughStream( storageStream );
                        stream = OnPreparingWriteStream( session, stream, context );

                        // The storage stream is also handed to NotifyStream because the closing
                        // handler reads it back from args.UserData and disposes it.
                        NotifyStream notifyStream = new NotifyStream( stream, storageStream );

                        notifyStream.WritingToStream += new WritingToStreamEventHandler( this.NotifyStream_WritingToStream );
                        notifyStream.ClosingStream += new NotifyStreamClosingEventHandler( this.NotifyStream_ClosingWriteStream );

                        return notifyStream;
                    }
                    catch
                    {
                        storageStream.Close();
                        m_openForWriting = false;
                        throw;
                    }
                }
            }
            finally
            {
                Handler.ReleaseReference();
            }
        }

        public void RenameTo( string fullName )
        {
            // Ordinal, case-sensitive comparison, so a rename that changes only letter case still
            // proceeds.
            if( FullName != fullName )
            {
                Handler.AddReference();

                try
                {
                    // The parent is looked up from the current name, before Item.FullName changes.
                    StorageItemHandler parent = Handler.GetItem( ParentFullName, false );
                    RenameTo( parent, fullName );
                }
                finally
                {
                    Handler.ReleaseReference();
                }
            }
        }

        public void ReplaceChildren( StorageItemHandler replaced )
        {
            // Copies the other handler's entries into a new list; the child handlers themselves
            // are shared, not cloned.
            m_children = new SortedList<string, StorageItemHandler>( replaced.m_children, StringComparer.OrdinalIgnoreCase );
        }

        // Children

        public void RenameChild( StorageItemHandler child, string currentFullName, string newFullName )
        {
            // Add throws if newFullName already names another child in this map.
            m_children.Remove( currentFullName );
            m_children.Add( newFullName, child );
        }

        protected void RenameTo( StorageItemHandler parent, string fullName )
        {
            // Updates the item, the handler's registry and the parent's map, then renames each
            // child to fullName plus its own name, so renaming "\a\" to "\b\" moves "\a\x.txt" to
            // "\b\x.txt".
            string oldFullName = Item.FullName;

            try
            {
                Item.FullName = fullName;
                Handler.RenameItem( this, oldFullName, fullName );
                parent.RenameChild( this, oldFullName, fullName );

                // Iterates over a copy because each child's RenameTo calls RenameChild on this
                // handler, which edits m_children.
                SortedList<string, StorageItemHandler> children =
                  new SortedList<string, StorageItemHandler>( m_children, StringComparer.OrdinalIgnoreCase );

                foreach( StorageItemHandler child in children.Values )
                {
                    string newChildName = fullName + child.Name;

                    if( child.IsFolder )
                        newChildName += Path.DirectorySeparatorChar;

                    child.RenameTo( this, newChildName );
                }

                RequiresUpdate();
            }
            catch
            {
                // Only this item's FullName is restored; registry, parent map and already renamed
                // children keep their new names.
                Item.FullName = oldFullName;
                throw;
            }
        }


        // Subclass responsibilities

        protected abstract bool FullNameTooLong( string path, string name );

        protected virtual void OnCreated()
        {
        }

        protected virtual void OnDeleted()
        {
        }

        protected virtual void OnPreparingStorageOpenRead( FileSystemEventsSession session, FileShare share, object context )
        {
        }

        protected virtual Stream OnPreparingReadStream( FileSystemEventsSession session, FileShare share, Stream stream, object context )
        {
            return stream;
        }

        protected virtual Stream OnPreparingWriteStream( FileSystemEventsSession session, Stream stream, object context )
        {
            return stream;
        }

        protected virtual void OnWritingToStream( NotifyStream stream, DataNotifyStreamArgs args )
        {
        }

        protected virtual void OnClosingWriteStream( NotifyStream stream, Stream storageStream )
        {
        }

        /// <summary>
        /// Existing items are marked NeedUpdate and queued on their own storage, or on MainStorage
        /// when they have none yet; removed items with a storage are marked Discarded; removed
        /// items without one need nothing.
        /// </summary>
        protected virtual void RequiresUpdate()
        {
            Storage storage = Item.Location.Storage;

            if( Exists )
            {
                Item.State = StorageItemState.NeedUpdate;

                if( storage == null )
                    storage = Handler.MainStorage;

                storage.RequiresUpdate( Item );
            }
            else if( storage != null )
            {
                Item.State = StorageItemState.Discarded;
                storage.RequiresUpdate( Item );
            }
        }

        // Private methods

        private void NotifyStream_WritingToStream(
          object sender, DataNotifyStreamArgs args )
        {
            OnWritingToStream( sender as NotifyStream, args );
        }

        /// <summary>
        /// Runs when the write stream returned by OpenWrite closes: the hook runs first, and the
        /// storage stream is disposed even if it throws.
        /// </summary>
        private void NotifyStream_ClosingWriteStream(
          object sender, NotifyStreamArgs args )
        {
            Handler.AddReference();

            try
            {
                Stream storageStream = args.UserData as Stream;

                try
                {
                    OnClosingWriteStream( sender as NotifyStream, storageStream );
                }
                finally
                {
                    if( storageStream != null )
                        storageStream.Dispose();
                }
            }
            finally
            {
                // Cleared in every case so the item can be opened for writing again.
                m_openForWriting = false;
                Handler.ReleaseReference();
            }
        }
    }
}
