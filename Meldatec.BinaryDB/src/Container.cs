/*
 * Keeps one container's slot table both in memory and on disk at FileOffset. The header holds the
 * ID, the last-used ticks and the count, followed by MaximumItemCount item IDs and then as many
 * item offsets. Lookups scan the in-memory arrays, and each add or remove updates the arrays and
 * writes just the changed count and slot, keeping both copies in step. A zero ID marks an empty
 * slot. Removal reads each item block's allocated size at ItemBlockSizeOffset to free it.
 */
using System;

namespace Meldatec.BinaryDB
{
  internal class Container
  {
    public readonly BinaryDBConnection DB;
    /// <summary>
    /// The ID array starts at FileOffset + 18 and the offset array at FileOffset + 18 +
    /// MaximumCount * 8.
    /// </summary>
    private const int HeaderSize = 18; // 8 + 8 + 2 = 18
    private const int CountOffset = 16; // 8 + 8 = 16

    public readonly UInt32 FileOffset;
    public readonly UInt16 MaximumCount;
    public readonly Int64 ID;
    public DateTime LastUsed;
    public UInt16 Count;
    /// <summary>
    /// Parallel arrays: slot i holds an item ID and that item's block offset.
    /// </summary>
    public readonly Int64[] ChildIDs;
    public readonly UInt32[] ChildOffsets;

    /// <summary>
    /// Creates an empty container by reserving the header plus 12 bytes per slot and writing the
    /// zeroed table. With 100 slots that is 18 + 800 + 400 = 1218 bytes. The caller passes
    /// EmptyOffset as fileOffset, so the reservation starts at this table.
    /// </summary>
    public Container(BinaryDBConnection db, UInt32 fileOffset, Int64 id)
    {
      DB = db;
      FileOffset = fileOffset;
      MaximumCount = this.DB.MaximumItemCount;

      ID = id;
      LastUsed = DateTime.UtcNow;
      Count = 0;
      ChildIDs = new Int64[MaximumCount];
      ChildOffsets = new UInt32[MaximumCount];

      DB.Allocate(HeaderSize + (MaximumCount * 8) + (MaximumCount * 4)); // reserve space for the header and both arrays
      // write everything out
      Write(true);
    }

    /// <summary>
    /// Loads an existing container from fileOffset, copying each array through the shared large
    /// buffer as raw bytes. The slot count comes from the connection, not from the file.
    /// </summary>
    public unsafe Container(BinaryDBConnection db, UInt32 fileOffset)
    {
      DB = db;
      FileOffset = fileOffset;
      MaximumCount = this.DB.MaximumItemCount;

      DB.Reader.BaseStream.Position = fileOffset;

      ID = DB.Reader.ReadInt64();
      LastUsed = new DateTime(DB.Reader.ReadInt64(), DateTimeKind.Utc);
      Count = DB.Reader.ReadUInt16();

      ChildIDs = new Int64[MaximumCount];
      ChildOffsets = new UInt32[MaximumCount];

      var buffer = DB.GetLargeBuffer();
      DB.Reader.Read(buffer, 0, MaximumCount * 8);
      fixed (byte* pBuffer = &buffer[0])
      {
        Int64* pItemValues = (Int64*)pBuffer;
        for (int index = 0; index < ChildIDs.Length; index++)
        {
          ChildIDs[index] = *pItemValues++;
        }
      }
      DB.Reader.Read(buffer, 0, MaximumCount * 4); // sizeof(UInt32)
      fixed (byte* pBuffer = &buffer[0])
      {
        UInt32* pOffsetValues = (UInt32*)pBuffer;
        for (int index = 0; index < ChildOffsets.Length; index++)
        {
          ChildOffsets[index] = *pOffsetValues++;
        }
      }
    }

    /// <summary>
    /// Writes the header and both arrays in one pass. With writeZeros, the arrays are written as
    /// zeros whatever their in-memory contents, which is how a new table is initialized.
    /// </summary>
    public unsafe void Write(bool writeZeros)
    {
      DB.Writer.BaseStream.Position = FileOffset;
      DB.Writer.Write(ID);
      DB.Writer.Write(LastUsed.Ticks);
      DB.Writer.Write(Count);
      if (!writeZeros)
      {
        var buffer = DB.GetLargeBuffer();
        fixed (byte* pBuffer = &buffer[0])
        {
          Int64* pItemValues = (Int64*)pBuffer;
          for (int index = 0; index < ChildIDs.Length; index++)
          {
            *pItemValues++ = ChildIDs[index];
          }
        }
        DB.Writer.Write(buffer, 0, MaximumCount * 8);

        fixed (byte* pBuffer = &buffer[0])
        {
          UInt32* pOffsetValues = (UInt32*)pBuffer;
          for (int index = 0; index < ChildOffsets.Length; index++)
          {
            *pOffsetValues++ = ChildOffsets[index];
          }
        }
        DB.Writer.Write(buffer, 0, MaximumCount * 4);
      }
      else
      {
        var zeroBuffer = DB.GetZeroBuffer();
        DB.Writer.Write(zeroBuffer, 0, MaximumCount * 8);
        DB.Writer.Write(zeroBuffer, 0, MaximumCount * 4);
      }
    }

    /// <summary>
    /// Takes the first zero-ID slot and writes the new count, ID and offset at their fixed disk
    /// positions. For slot 3 of a 100-slot table, the ID goes to FileOffset + 42 and the offset to
    /// FileOffset + 830. No check is made for an entry with the same ID; Write looks the item up
    /// first.
    /// </summary>
    public AccessResult AddItem(Int64 itemId, UInt32 offset)
    {
      if (Count == MaximumCount)
      {
        return AccessResult.Full;
      }

      for (var index = 0; index < ChildIDs.Length; index++)
      {
        if (ChildIDs[index] == 0)
        {
          Count++;
          ChildIDs[index] = itemId;
          ChildOffsets[index] = offset;

          DB.Writer.BaseStream.Position = FileOffset + CountOffset;
          DB.Writer.Write(Count);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (index * 8);
          DB.Writer.Write(itemId);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (MaximumCount * 8) + (index * 4);
          DB.Writer.Write(offset);
          return AccessResult.Success;
        }
      }
      return AccessResult.DBError; // not found
    }

    public AccessResult PrepareBulkWrite(Int64[] itemIds, int[] sizes)
    {
      return AccessResult.Success; // a no-op
    }

    /// <summary>
    /// Clears the slot holding itemId both on disk and in memory, and decrements Count. The scan
    /// returns ItemNotFound once it has passed more filled slots than Count, and only positive IDs
    /// count as filled.
    /// </summary>
    public AccessResult RemoveItem(Int64 itemId)
    {
      int emptySlot = 0;
      for (var index = 0; index < ChildIDs.Length; index++)
      {
        if (ChildIDs[index] == itemId)
        {
          Count--;
          ChildIDs[index] = 0;
          ChildOffsets[index] = 0;

          DB.Writer.BaseStream.Position = FileOffset + CountOffset;
          DB.Writer.Write(Count);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (index * 8);
          DB.Writer.Write(0L);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (MaximumCount * 8) + (index * 4);
          DB.Writer.Write(0);
          return AccessResult.Success;
        }
        if (ChildIDs[index] > 0)
        {
          emptySlot++;
          if (emptySlot > Count)
          {
            return AccessResult.ItemNotFound;
          }
        }
      }
      return AccessResult.ItemNotFound;
    }

    /// <summary>
    /// Frees every item block, reading each one's allocated size from its header. It then resets
    /// Count and overwrites both arrays on disk with zeros in one pass, so the on-disk table ends
    /// empty even when the scan breaks early.
    /// </summary>
    public AccessResult RemoveAll()
    {
      var foundUsed = 0;

      for (var index = 0; index < ChildIDs.Length; index++)
      {
        if (ChildIDs[index] != 0)
        {
          foundUsed++;
          DB.RemoveCount++;
          UInt32 offset = ChildOffsets[index];

          ChildIDs[index] = 0;
          ChildOffsets[index] = 0;

          // find the item (to free) and remove it
          DB.Reader.BaseStream.Position = offset + Meldatec.BinaryDB.BinaryDBConnection.ItemBlockSizeOffset; // offset to item block size
          int blockSize = this.DB.Reader.ReadInt32();
          DB.Writer.BaseStream.Position = offset;
          DB.Writer.Write(0);
          DB.FreeList.Free(offset, blockSize);
        }
        if (foundUsed > Count)
        {
          break; // no more to find
        }
      }
      Count = 0;
      DB.Writer.BaseStream.Position = FileOffset + CountOffset;
      DB.Writer.Write(Count);

      DB.Writer.BaseStream.Position = FileOffset + HeaderSize;
      var zeroBuffer = DB.GetZeroBuffer();
      DB.Writer.Write(zeroBuffer, 0, MaximumCount * 8);
      DB.Writer.Write(zeroBuffer, 0, MaximumCount * 4);

      return AccessResult.Success;
    }
    
    /// <summary>
    /// Linear scan that returns the offset stored for itemId, or ItemNotFound with offset 0. The
    /// test runs before each comparison, so the scan stops once more positive-ID slots have been
    /// passed than Count holds.
    /// </summary>
    public AccessResult GetItemOffset(Int64 itemId, out UInt32 offset)
    {
      offset = 0;
      int filledSlots = 0; // if someone puts in 4 billion items, we're in trouble
      for (var index = 0; index < ChildIDs.Length; index++)
      {
        if (filledSlots > Count)
        {
          return AccessResult.ItemNotFound;
        }
        if (ChildIDs[index] == itemId)
        {
          offset = ChildOffsets[index];
          return AccessResult.Success;
        }
        if (ChildIDs[index] > 0)
        {
          filledSlots++;
        }
      }
      return AccessResult.ItemNotFound;
    }
  }
}
