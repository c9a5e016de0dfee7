/*
 * Stores items of arbitrary bytes in one file, grouped under containers. A connection opens or
 * lays out the file, and each item operation then resolves the container, looks up the item's
 * offset in that container's slot table, and reads or writes the item block at that offset. A
 * fixed header at the start of the file records the sizing limits, the offsets of the free list
 * and container list, and EmptyOffset, the first byte not yet handed out. Reads and writes go
 * through two separate streams over the same file, so the writing paths flush the writer in a
 * finally block. Open must succeed before any other call, because it sets Reader, Writer, FreeList
 * and ContainerList.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Meldatec.BinaryDB
{
  public class BinaryDBConnection : IDisposable
  {
    public object SyncRoot = new object();
    internal bool IgnoreMismatches;

    /// <summary>
    /// Limits persisted in the header. MaximumItemCount sizes every container's slot table and
    /// MaximumContainerCount sizes the container list. MaximumFreeCount also sizes the two scratch
    /// buffers.
    /// </summary>
    internal int MaximumFreeCount;
    internal ushort MaximumContainerCount;
    internal ushort MaximumItemCount;
    /// <summary>
    /// Holds containers already loaded or created, keyed by ID, so repeat lookups reuse one
    /// instance and its in-memory tables instead of rebuilding them from disk.
    /// </summary>
    private Dictionary<Int64, Container> _containerCache = new Dictionary<Int64, Container>();

    /// <summary>
    /// Persisted as a count followed by each size. When an existing file is opened, InitialRead
    /// replaces the value passed to the constructor.
    /// </summary>
    internal int[] BlockSizes;
    /// <summary>
    /// Reader and Writer are independent streams over the same file, so bytes written through
    /// Writer are visible to Reader once Writer is flushed.
    /// </summary>
    internal BinaryReader Reader;
    internal BinaryWriter Writer;
    internal const int CurrentVersion = 1;
    /// <summary>
    /// Item block layout: id (8) + last-modified ticks (8) + version (4) + payload size (4) +
    /// allocated size (4) = 28 bytes before the payload.
    /// </summary>
    internal const int ItemHeaderSize = 28;
    // offset of the allocated size (int32) after id (int64) + last modified (int64) + version (int32) + size (int32)
    internal const int ItemBlockSizeOffset = 24;
    /// <summary>
    /// Primary header positions: version at 0, MaximumFreeCount at 4, MaximumContainerCount at 8,
    /// MaximumItemCount at 10, free list offset at 12, container list offset at 16, EmptyOffset at
    /// 20 and block count at 24. That is 28 bytes before the block sizes.
    /// </summary>
    private const int PrimaryHeaderSize = 28;
    private const int PrimaryHeaderEmptyOffset = 20;
    /// <summary>
    /// Each GrowFile call extends the file by this many bytes (4,194,304).
    /// </summary>
    private const int GrowSize = 4096 * 1024; // 4 meg

    internal FreeListIndex FreeList;
    internal ContainerListIndex ContainerList;

    /// <summary>
    /// Lazily created scratch buffers that are reused afterwards: the large one stages array bytes
    /// while a table is read or written, and the zero one blanks tables.
    /// </summary>
    [ThreadStatic]
    private byte[] _largeBuffer;
    [ThreadStatic]
    private byte[] _zeroBuffer;

    /// <summary>
    /// First file byte not yet reserved. Allocate and GrowFile mirror it into the header at byte
    /// 20, so a reopened file resumes from there.
    /// </summary>
    internal UInt32 EmptyOffset;
    private UInt32 _fileSize; // total size of the file on disk.  We'll grow it in chunks to avoid the expensive grow.  Endianness issues around writing this are irrelevant (since only this dll will read it)

    /// <summary>
    /// Operation tallies, such as ReadCount per item read, WriteCount per write call and GrowCount
    /// per 4 MB growth.
    /// </summary>
    internal long ReadCount, WriteCount, OverwriteCount, RemoveCount;
    internal long InlineContainerCreateCount, CachedGetContainerCount, UncachedGetContainerCount;
    internal long GrowCount, AllocateCount, ReuseCount, FreeCount;

    /// <summary>
    /// The limits and block sizes given here only shape a newly created file. Opening an existing
    /// file overwrites them from its header, while IgnoreMismatches is kept.
    /// </summary>
    public BinaryDBConnection(int[] blockSizes, int maximumFreeCount, ushort maximumContainerCount, ushort maximumItemCount, bool ignoreMismatches)
    {
      this.BlockSizes = blockSizes;
      this.MaximumFreeCount = maximumFreeCount;
      this.MaximumContainerCount = maximumContainerCount;
      this.MaximumItemCount = maximumItemCount;
      this.IgnoreMismatches = ignoreMismatches;
    }

    /// <summary>
    /// Disposes the underlying streams and nulls both fields, so a second Dispose call does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
      if (Reader != null)
      {
        Reader.BaseStream.Dispose();
      }
	    Reader = null;
      if (Writer != null)
      {
        Writer.BaseStream.Dispose();
      }
		  Writer = null;
    }

    /// <summary>
    /// Opens the file through two handles: a write-only one that shares read access and a read-only
    /// one that shares read and write access, so each permits the other. A file that existed
    /// beforehand is parsed, and a missing file is created and laid out by InitialWrite.
    /// </summary>
    public OpenResult Open(String fileName, Boolean recreateOnFailure)
    {
      var exists = File.Exists(fileName);
      Writer = new BinaryWriter(File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
      Reader = new BinaryReader(File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Read, FileShare.ReadWrite));
      if (exists)
      {
        OpenResult result;
        try
        {
          result = InitialRead();
        }
        catch (EndOfStreamException)
        {
          result = OpenResult.DBError;
        }
        // An unreadable or bad-version file is closed, deleted and opened again with recreation
        // turned off, so this recursion happens at most once. Because the file no longer exists,
        // the retry goes through InitialWrite.
        if (recreateOnFailure && (result == OpenResult.InvalidVersion || result == OpenResult.DBError))
        {
          Writer.Close();
          Reader.Close();
          File.Delete(fileName);
          return Open(fileName, false);
        }
        return result;       
      }
      return InitialWrite();
    }

    /// <summary>
    /// Checks presence by reading only the item header. Unlike Read, a mismatch just yields false
    /// and changes neither the file nor the container, and no counter moves. A stored ID that
    /// differs from itemId also yields false.
    /// </summary>
    public Boolean Contains(Int64 containerId, Int64 itemId, int expectedVersion, int expectedSize)
    {
      Container container;
      AccessResult accessResult = GetContainer(containerId, false, out container);
      if (accessResult != AccessResult.Success)
      {
        return false;
      }

      UInt32 fileOffset;
      accessResult = container.GetItemOffset(itemId, out fileOffset);
      if (accessResult != AccessResult.Success)
      {
        return false;
      }

      // seek and read from the file
      Reader.BaseStream.Position = fileOffset;
      
      var diskId = Reader.ReadInt64();
      if (diskId != itemId)
      {
        return false;
      }

      var lastModified = new DateTime(Reader.ReadInt64());
      var diskVersion = Reader.ReadInt32();
      var diskSize = Reader.ReadInt32();
      // With IgnoreMismatches set, any block whose ID matches counts as present, whatever its size
      // or version.
      if (!IgnoreMismatches)
      {
        if (expectedSize != diskSize || expectedVersion != diskVersion)
        {
          // we're good for 'not there'
          return false;
        }
      }
      return true;
    }

    /// <summary>
    /// Copies one item's payload into buffer and sets realSize to the stored size; on any
    /// non-success result realSize stays 0. After the 28-byte header is read, the reader sits at
    /// the payload, so the final Read takes exactly diskSize bytes from there.
    /// </summary>
    public AccessResult Read(Int64 containerId, Int64 itemId, int expectedVersion, int expectedSize, byte[] buffer, out int realSize)
    {
      ReadCount++;
      realSize = 0;
      Container container;
      AccessResult accessResult = GetContainer(containerId, false, out container);
      if (accessResult != AccessResult.Success)
      {
        return accessResult;
      }

      UInt32 fileOffset;
      accessResult = container.GetItemOffset(itemId, out fileOffset);
      if (accessResult != AccessResult.Success)
      {
        return accessResult;
      }

      // seek and read from the file
      try
      {
        Reader.BaseStream.Position = fileOffset;
        long diskID = Reader.ReadInt64();
        if (diskID != itemId)
        {
          return AccessResult.DBError;
        }

        var lastModified = new DateTime(Reader.ReadInt64());
        int diskVersion = Reader.ReadInt32();
        int diskSize = Reader.ReadInt32();
        int allocatedSize = Reader.ReadInt32();
        if (!IgnoreMismatches)
        {
          if (expectedSize != diskSize || expectedVersion != diskVersion)
          {
            // free the block because it's toast - fix the file and the container because both are wrong
            Writer.BaseStream.Position = fileOffset;
            // Overwrites the first 4 bytes of the stored ID with zero, so the block no longer
            // carries this item's ID.
            Writer.Write(0);
            FreeList.Free(fileOffset, allocatedSize);
            container.RemoveItem(itemId);

            return AccessResult.ItemMismatch;
          }
        }
        // The buffer size is checked only after the mismatch test, so a mismatched item is freed
        // even when the buffer is too small.
        if (buffer.Length < diskSize)
        {
          return AccessResult.ParameterError;
        }
        Reader.Read(buffer, 0, diskSize);
        realSize = diskSize;
      }
      finally
      {
        // Runs on every return, so the mismatch cleanup reaches the file even on the early exits.
        Writer.Flush();
      }
      return AccessResult.Success;
    }

    /// <summary>
    /// Copies several items of one container into buffer back to back, in itemIds order, and
    /// overwrites expectedSizes[index] with each stored size so the caller can split the buffer.
    /// For example, stored sizes 10 and 20 land at bytes 0-9 and 10-29. The three arrays are
    /// indexed in parallel. The first failing item returns at once, and items already copied stay
    /// in buffer.
    /// </summary>
    public AccessResult Read(Int64 containerId, Int64[] itemIds, int[] expectedVersions, int[] expectedSizes, byte[] buffer)
    {
      Container container;
      AccessResult accessResult = GetContainer(containerId, false, out container);
      if (accessResult != AccessResult.Success)
      {
        return accessResult;
      }

      int writeStart = 0;
      for (var index = 0; index < itemIds.Length; index++)
      {
        var itemId = itemIds[index];
        // A zero ID is skipped, matching how the slot tables treat zero as an empty slot.
        if (itemId == 0)
        {
          // bulk readers read with fixed-size arrays 
          continue;
        }
        ReadCount++;
        var expectedVersion = expectedVersions[index];
        var expectedSize = expectedSizes[index];

        UInt32 fileOffset;
        accessResult = container.GetItemOffset(itemId, out fileOffset);
        if (accessResult != AccessResult.Success)
        {
          return accessResult;
        }

        // seek and read from the file
        try
        {
          Reader.BaseStream.Position = fileOffset;
          long diskID = Reader.ReadInt64();
          if (diskID != itemId)
          {
            return AccessResult.DBError;
          }

          var lastModified = new DateTime(Reader.ReadInt64());
          int diskVersion = Reader.ReadInt32();
          int diskSize = Reader.ReadInt32();
          int amountAllocated = Reader.ReadInt32();
          if (!IgnoreMismatches)
          {
            if (expectedSize != diskSize || expectedVersion != diskVersion)
            {
              // free the block because it's toast
              Writer.BaseStream.Position = fileOffset;
              Writer.Write(0);
              FreeList.Free(fileOffset, amountAllocated);
              container.RemoveItem(itemId);

              return AccessResult.ItemMismatch;
            }
          }
          // Set before the capacity check, so on ParameterError this entry already reports how
          // much room the item needs.
          expectedSizes[index] = diskSize;
          if (writeStart + diskSize > buffer.Length)
          {
            return AccessResult.ParameterError;
          }
          Reader.Read(buffer, writeStart, diskSize);
          writeStart += diskSize;
        }
        finally
        {
          Writer.Flush();
        }
      }
      return AccessResult.Success;
    }

    /// <summary>
    /// Still creates the container if it is missing and flushes, but Container.PrepareBulkWrite
    /// returns Success without doing anything.
    /// </summary>
    [Obsolete]
    public AccessResult PrepareBulkWrite(Int64 containerId, Int64[] itemIds, int[] sizes)
    {
      try
      {
        Container container;
        AccessResult accessResult = GetContainer(containerId, true, out container);
        if (accessResult != AccessResult.Success)
        {
          return accessResult;
        }

        return container.PrepareBulkWrite(itemIds, sizes);
      }
      finally
      {
        Writer.Flush();
      }
    }

    /// <summary>
    /// Loads the whole source file into memory and stores it as one item. The length is cast to
    /// int.
    /// </summary>
    public AccessResult Write(Int64 containerId, Int64 itemId, int version, string sourceFile)
    {
      using (var file = File.OpenRead(sourceFile))
      {
        var length = (int)file.Length;
        var buffer = new byte[length];
        file.Read(buffer, 0, length);

        return Write(containerId, itemId, version, buffer.Length, buffer);
      }
    }

    /// <summary>
    /// Creates the container if needed. The item is then either overwritten in its current block or
    /// moved to a newly allocated one, and the 28-byte header is written followed by size bytes of
    /// buffer. The last-modified field receives DateTime.UtcNow ticks.
    /// </summary>
    public AccessResult Write(Int64 containerId, Int64 itemId, int version, int size, byte[] buffer)
    {
      try
      {
        WriteCount++;
        Container container;
        AccessResult accessResult = GetContainer(containerId, true, out container);
        if (accessResult != AccessResult.Success)
        {

          return accessResult;
        }
        // check if we already have the item
        UInt32 offset;
        int amountAllocated = 0;
        accessResult = container.GetItemOffset(itemId, out offset);
        if (accessResult == AccessResult.Success)
        {
          // see if it fits where it is
          Reader.BaseStream.Position = offset + ItemBlockSizeOffset;
          amountAllocated = Reader.ReadInt32();
          // The block must hold the header plus the payload. With 64 bytes allocated, a 36-byte
          // payload needs exactly 64 and stays in place, while a 40-byte payload needs 68 and is
          // moved.
          if (size + ItemHeaderSize > amountAllocated)
          {
            // free it and clear the item (it will be reallocated below)
            Writer.BaseStream.Position = offset;
            Writer.Write(0);
            FreeList.Free(offset, amountAllocated);
            container.RemoveItem(itemId);
            // Zero doubles as "no block". GetItemOffset leaves offset at 0 when the item is
            // absent, so both the missing case and the moved case fall into the allocation branch
            // below.
            offset = 0;
          }
          else
          {
            OverwriteCount++;
          }
        }
        if (offset == 0)
        {
          // we didn't find an existing item so get a new one and store the offset
          accessResult = FreeList.Allocate(size, out offset, out amountAllocated);
          if (accessResult != AccessResult.Success)
          {
            return accessResult;
          }
          accessResult = container.AddItem(itemId, offset);
          if (accessResult != AccessResult.Success)
          {
            return accessResult;
          }
        }

        Writer.BaseStream.Position = offset;
        Writer.Write(itemId);
        Writer.Write(DateTime.UtcNow.Ticks);
        Writer.Write(version);
        Writer.Write(size);
        // On an in-place overwrite this is the value read from the existing header, so the block
        // keeps its original capacity.
        Writer.Write(amountAllocated);
        Writer.Write(buffer, 0, size);
        return AccessResult.Success;
      }
      finally
      {
        Writer.Flush();
      }
    }

    /// <summary>
    /// Empties a whole container: it is evicted from the cache, every item block is freed through
    /// RemoveAll, and its entry is then dropped from the container list. A missing container
    /// returns ContainerNotFound before anything changes.
    /// </summary>
    public AccessResult Remove(Int64 containerId)
    {
      Container container;
      AccessResult accessResult = GetContainer(containerId, false, out container);
      if (accessResult != AccessResult.Success)
      {

        return accessResult;
      }
      try
      {
        _containerCache.Remove(containerId);
        accessResult = container.RemoveAll();
        if (accessResult != AccessResult.Success)
        {
          return accessResult;
        }
        return ContainerList.RemoveContainer(containerId);
      }
      finally
      {
        Writer.Flush();
      }
    }

    /// <summary>
    /// Frees one item. Its allocated size is read from the header, the start of its ID is zeroed,
    /// the block goes back to the free list and its table slot is cleared. RemoveCount grows even
    /// when the item is absent, in which case ItemNotFound is returned and nothing is written.
    /// </summary>
    public AccessResult Remove(Int64 containerId, Int64 itemId)
    {
      Container container;
      AccessResult accessResult = GetContainer(containerId, false, out container);
      if (accessResult != AccessResult.Success)
      {
        return accessResult;
      }
      try
      {
        RemoveCount++;
        UInt32 offset;
        accessResult = container.GetItemOffset(itemId, out offset);
        if (accessResult == AccessResult.Success)
        {
          Reader.BaseStream.Position = offset + ItemBlockSizeOffset;
          int size = Reader.ReadInt32();
          Writer.BaseStream.Position = offset;
          Writer.Write(0);
          FreeList.Free(offset, size);

          return container.RemoveItem(itemId);
        }
        return accessResult;
      }
      finally
      {
        Writer.Flush();
      }
    }

    #region private helpers
    /// <summary>
    /// Parses the header in the order InitialWrite wrote it, replaces the constructor's limits and
    /// block sizes, then loads both lists from their recorded offsets. A version below 1 is
    /// rejected, and a read past the end throws EndOfStreamException, which Open turns into
    /// DBError. _fileSize comes from the actual stream length.
    /// </summary>
    private OpenResult InitialRead()
    {
      Reader.BaseStream.Position = 0;
      int version = Reader.ReadInt32();
      if (version < 1)
      {
        return OpenResult.InvalidVersion;
      }
      MaximumFreeCount = Reader.ReadInt32();
      MaximumContainerCount = Reader.ReadUInt16();
      MaximumItemCount = Reader.ReadUInt16();
      UInt32 freeListOffset = Reader.ReadUInt32();
      UInt32 containerListOffset = Reader.ReadUInt32();
      EmptyOffset = Reader.ReadUInt32();
      int blockCount = Reader.ReadInt32();
      this.BlockSizes = new int[blockCount];
      for (var index = 0; index < blockCount; index++)
      {
        this.BlockSizes[index] = Reader.ReadInt32();
      }

      this.FreeList = FreeListIndex.Read(this, freeListOffset);
      this.ContainerList = ContainerListIndex.Read(this, containerListOffset);
      _fileSize = (uint)Reader.BaseStream.Length;

      return OpenResult.Success;
    }

    /// <summary>
    /// Lays out a new file: header fields, block sizes, then the free list and the container list,
    /// each starting at the writer position left by the step before. The three offsets are known
    /// only after those lists are written, so 12 bytes are skipped at byte 12 and filled in
    /// afterwards. EmptyOffset begins right after the container list, and GrowFile then adds 4 MB.
    /// </summary>
    private OpenResult InitialWrite()
    {
      Writer.BaseStream.Position = 0;

      // no version yet, so write out what the user has provided
      Writer.Write(CurrentVersion);
      Writer.Write(MaximumFreeCount);
      Writer.Write(MaximumContainerCount);
      Writer.Write(MaximumItemCount);
      var skipPosition = Writer.BaseStream.Position;
      Writer.BaseStream.Seek(12, SeekOrigin.Current); // skip the free list, container list and empty offsets

      Writer.Write(BlockSizes.Length);
      for (int index = 0; index < BlockSizes.Length; index++)
      {
        Writer.Write(BlockSizes[index]);
      }

      UInt32 freeListOffset = (UInt32)Writer.BaseStream.Position;
      FreeList = FreeListIndex.Create(this, freeListOffset);
      UInt32 containerOffset = (UInt32)Writer.BaseStream.Position;
      this.ContainerList = ContainerListIndex.Create(this, containerOffset);
      EmptyOffset = (UInt32)Writer.BaseStream.Position;

      Writer.BaseStream.Position = skipPosition;
      Writer.Write(freeListOffset);
      Writer.Write(containerOffset);
      Writer.Write(EmptyOffset); // we don't have any items, so our empty item offet is the empty offset
      
      // pad out the file out to 4k block boundary
      Writer.BaseStream.Seek(0, SeekOrigin.End);
      PadTo4K(Writer);
      _fileSize = (UInt32)Writer.BaseStream.Length;

      GrowFile();

      Writer.Flush();
      return OpenResult.Success;
    }
    
    // an inline container is either not cached or not yet created - this will return within either range
    // it also guarantees that the container will be cached
    private AccessResult GetContainer(long containerId, bool createIfMissing, out Container container)
    {
      // Lookup order is the cache first, then the on-disk container list, then creation if
      // allowed.
      if (_containerCache.TryGetValue(containerId, out container))
      {
        CachedGetContainerCount++;
        return AccessResult.Success;
      }

      container = this.ContainerList.GetContainer(containerId);
      if (container == null)
      {
        if (createIfMissing)
        {
          InlineContainerCreateCount++;
          // A full list is refused before the container's tables are allocated, so no space is
          // left without an owner.
          if (ContainerList.Count == ContainerList.MaximumCount)
          {
            return AccessResult.Full;
          }
          try
          {
            // The new container takes EmptyOffset as its start, and its constructor reserves and
            // zero-fills its table there. It therefore has to exist before AddContainer records
            // that offset.
            container = new Container(this, EmptyOffset, containerId);
            var containerResult = ContainerList.AddContainer(containerId, container.FileOffset);
            if (containerResult == AccessResult.Success)
            {
              // Cached only when the list accepted it; otherwise the list's result is returned.
              _containerCache[containerId] = container;
            }

            return containerResult;
          }
          finally
          {
            Writer.Flush();
          }
        }
        return AccessResult.ContainerNotFound;
      }

      UncachedGetContainerCount++;
      // A container loaded from disk is cached, so later calls skip re-reading its table.
      _containerCache[containerId] = container;
      return AccessResult.Success;
    }

    /// <summary>
    /// Extends the file by GrowSize through SetLength and rewrites EmptyOffset at header byte 20.
    /// It returns true on every path.
    /// </summary>
    private bool GrowFile()
    {
      GrowCount++;
      Writer.BaseStream.Position = EmptyOffset; // avoid any writing until space is allocated (might not have room on disk)
      _fileSize += GrowSize;
      Writer.BaseStream.SetLength(_fileSize);
      Writer.BaseStream.Position = PrimaryHeaderEmptyOffset;
      Writer.Write(EmptyOffset);
      return true;
    }

    /// <summary>
    /// Reserves size bytes starting at EmptyOffset, grows the file in 4 MB steps until they fit,
    /// and persists the new EmptyOffset. The return value is the advanced EmptyOffset, the first
    /// byte after the reserved range, so the new-container path reads EmptyOffset beforehand.
    /// Example: EmptyOffset 4,194,000, size 1,218 and file size 4,194,304 need one grow to
    /// 8,388,608, after which EmptyOffset is 4,195,218.
    /// </summary>
    internal UInt32 Allocate(int size)
    {
      // this is the escape offset into the file where there is space reserved
      while (EmptyOffset + size > _fileSize)
      {
        if (!GrowFile())
        {
          return 0;
        }
      }
      EmptyOffset += (UInt32)size;

      // write the new escape offset
      Writer.BaseStream.Position = PrimaryHeaderEmptyOffset;
      Writer.Write(EmptyOffset);
      return EmptyOffset;
    }

    /// <summary>
    /// One buffer of MaximumFreeCount * 8 bytes is shared by every table read and write, so its
    /// contents hold only until the next such call.
    /// </summary>
    internal byte[] GetLargeBuffer()
    {
      if (_largeBuffer == null)
      {
        _largeBuffer = new byte[MaximumFreeCount * 8]; // this is the lowest number of elements that would force a need for this buffer
      }
      return _largeBuffer;
    }

    /// <summary>
    /// Nothing writes into this buffer after creation, so it stays all zeros for blanking table
    /// arrays.
    /// </summary>
    internal byte[] GetZeroBuffer()
    {
      if (_zeroBuffer == null)
      {
        // we're doing this so we can zero out any item ID and offsets for a full table (in Remove)
        _zeroBuffer = new byte[MaximumFreeCount * 8];
      }
      return _zeroBuffer;
    }

    /// <summary>
    /// Moves the position forward to the next multiple of 4096 without writing any bytes. Position
    /// 5000 has remainder 904 and moves to 8192, while position 8192 stays put.
    /// </summary>
    internal static void PadTo4K(BinaryWriter writer)
    {
      var currentPosition = writer.BaseStream.Position;
      var remainingBytes = currentPosition % 4096;
      if (remainingBytes > 0)
      {
        writer.BaseStream.Position = currentPosition + (4096 - remainingBytes);
      }
    }
    #endregion
  }
}
