/*
 * Orders storage keys by disk number, then by offset within a disk, and treats byte ranges that
 * overlap on the same disk as an internal error. Both Compare overloads end in the typed one; the
 * object overload casts with as, so a null or non-StorageKey argument becomes null and is rejected
 * there.
 */
using System.Collections;
using System.Collections.Generic;

using Xceed.FileSystem;

namespace Xceed.Utils.Storage
{
  internal class StorageKeyComparer : IComparer, IComparer<StorageKey>
  {
    #region Public Methods

    public StorageKeyComparer()
    {
    }

    public int Compare( object x, object y )
    {
      StorageKey leftKey = x as StorageKey;
      StorageKey rightKey = y as StorageKey;

      return this.Compare( leftKey, rightKey );
    }

    public int Compare( StorageKey leftKey, StorageKey rightKey )
    {
      int result;

      try
      {
        if( leftKey == null 
          || rightKey == null )
        {
          throw new FileSystemInternalException( "Invalid item comparison." );
        }

        if( object.ReferenceEquals( leftKey, rightKey ) )
        {
          result = 0;
        }
        else if( leftKey.DiskNumber != rightKey.DiskNumber )
        {
          if( leftKey.DiskNumber < rightKey.DiskNumber )
          {
            result = -1;
          }
          else
          {
            result = 1;
          }
        }
        else
        {
          if( leftKey.Offset < rightKey.Offset )
          {
            // A range ending exactly where the next begins is allowed: left offset 100, size 50
            // against right offset 150 gives -1, but against offset 120 it throws.
            if( checked( leftKey.Offset + leftKey.TotalSize ) > rightKey.Offset )
            {
              throw new FileSystemInternalException( "Overlapping storage keys." );
            }

            result = -1;
          }
          else if( leftKey.Offset > rightKey.Offset )
          {
            if( checked( rightKey.Offset + rightKey.TotalSize ) > leftKey.Offset )
            {
              throw new FileSystemInternalException( "Overlapping storage keys." );
            }

            result = 1;
          }
          else
          {
            // Smallest total size first.

            if( leftKey.TotalSize > 0 && rightKey.TotalSize > 0 )
            {
              throw new FileSystemInternalException( "Overlapping storage keys." );
            }

            // At the same offset, a zero-sized key sorts before a sized one: left size 0 and right
            // size 10 sum to 10, so the result is -1.
            if( checked( leftKey.TotalSize + rightKey.TotalSize ) > 0 )
            {
              result = ( leftKey.TotalSize != 0 ) ? 1 : -1;
            }
            else
            {
              // Otherwise use the hash codes to break the tie.

              int leftHashCode = leftKey.GetHashCode();
              int rightHashCode = rightKey.GetHashCode();
              // Only a tie between distinct keys reaches here, and 0 is never returned, so both
              // keys stay as separate entries in a sorted collection.
              result = ( leftHashCode < rightHashCode ) ? -1 : 1;
            }
          }
        }
      }
      catch( System.OverflowException )
      {
        // The overlap and null-key errors above are thrown as they are; a block end that
        // overflows is an overlap too.
        throw new FileSystemInternalException( "Overlapping storage keys." );
      }

      return result;
    }

    #endregion Public Methods
  }
}
