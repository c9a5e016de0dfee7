/*
 * Keeps the file's table of containers: a 2-byte count, then MaximumContainerCount container IDs,
 * then as many container offsets. Create writes an empty table and Read loads one. The connection
 * then adds, removes and finds containers by scanning the ID array, and each change writes only
 * the count and the touched slot. A zero ID marks a free slot. GetContainer builds a new Container
 * from disk on each hit, and reuse is left to the connection's cache.
 */
using System;

namespace Meldatec.BinaryDB
{
  internal class ContainerListIndex
  {
    public readonly BinaryDBConnection DB;
    private const int HeaderSize = 2; // 2 is sizeof count (short)
    private const int CountOffset = 0;

    public readonly uint FileOffset;
    
    public readonly UInt16 MaximumCount;
    public UInt16 Count;

    /// <summary>
    /// Slot i pairs a container ID with the file offset of that container's table.
    /// </summary>
    public readonly Int64[] ContainerIDs;
    public readonly UInt32[] ContainerOffsets;
    
    /// <summary>
    /// Writes the empty table at fileOffset and leaves the writer just past it, which InitialWrite
    /// takes as the first EmptyOffset. With 50 slots the table spans 2 + 400 + 200 = 602 bytes.
    /// </summary>
    public static ContainerListIndex Create(BinaryDBConnection db, uint fileOffset)
    {
      var listIndex = new ContainerListIndex(db, fileOffset, true);
      return listIndex;
    }

    public static ContainerListIndex Read(BinaryDBConnection db, uint fileOffset)
    {
      var listIndex = new ContainerListIndex(db, fileOffset);
      return listIndex;
    }

    /// <summary>
    /// New container list
    /// </summary>
    /// <param name="db">the connection that owns this list</param>
    /// <param name="fileOffset">the physical offset of the start of this data in the file</param>
    /// <param name="create">marks this as the constructor for a new list</param>
    private ContainerListIndex(BinaryDBConnection db, uint fileOffset, bool create)
    {
      this.DB = db;
      this.FileOffset = fileOffset;
      this.MaximumCount = DB.MaximumContainerCount;

      this.Count = 0;
      this.ContainerIDs = new Int64[MaximumCount];
      this.ContainerOffsets = new UInt32[MaximumCount];
      
      // write everything out
      Write(true);
    }

    /// <summary>
    /// InitialRead sets MaximumContainerCount from the header before calling this, so the slot
    /// count matches the stored table. Count is read from disk.
    /// </summary>
    private unsafe ContainerListIndex(BinaryDBConnection db, uint fileOffset)
    {
      DB = db;
      FileOffset = fileOffset;
      MaximumCount = DB.MaximumContainerCount;

      DB.Reader.BaseStream.Position = fileOffset;
      Count = DB.Reader.ReadUInt16();
      
      ContainerIDs = new Int64[MaximumCount];
      ContainerOffsets = new UInt32[MaximumCount];

      var buffer = DB.GetLargeBuffer();
      DB.Reader.Read(buffer, 0, MaximumCount * 8);
      fixed (byte* pBuffer = &buffer[0])
      {
        Int64* pItemValues = (Int64*)pBuffer;
        for (int index = 0; index < ContainerIDs.Length; index++)
        {
          ContainerIDs[index] = *pItemValues++;
        }
      }
      DB.Reader.Read(buffer, 0, MaximumCount * 4); // sizeof(UInt32)
      fixed (byte* pBuffer = &buffer[0])
      {
        UInt32* pOffsetValues = (UInt32*)pBuffer;
        for (int index = 0; index < ContainerOffsets.Length; index++)
        {
          ContainerOffsets[index] = *pOffsetValues++;
        }
      }
    }

    /// <summary>
    /// Same layout as Container.Write without the ID and timestamp: the count, then the ID array,
    /// then the offset array, all zeroed when writeZeros is set.
    /// </summary>
    public unsafe void Write(bool writeZeros)
    {
      DB.Writer.BaseStream.Position = FileOffset;
      DB.Writer.Write(Count);
      if (!writeZeros)
      {
        var buffer = DB.GetLargeBuffer();
        fixed (byte* pBuffer = &buffer[0])
        {
          Int64* pItemValues = (Int64*)pBuffer;
          for (int index = 0; index < ContainerIDs.Length; index++)
          {
            * pItemValues++ = ContainerIDs[index];
          }
        }
        DB.Writer.Write(buffer, 0, MaximumCount * 8);

        fixed (byte* pBuffer = &buffer[0])
        {
          UInt32* pOffsetValues = (UInt32*)pBuffer;
          for (int index = 0; index < ContainerOffsets.Length; index++)
          {
            *pOffsetValues++ = ContainerOffsets[index];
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
    /// Puts the container in the first zero-ID slot. For slot 2 of 50, the ID goes to FileOffset +
    /// 18 and the offset to FileOffset + 410. Full is returned before scanning once Count reaches
    /// MaximumCount, the same limit the connection checks before allocating a new table.
    /// </summary>
    public AccessResult AddContainer(Int64 containerId, UInt32 offset)
    {
      if (this.Count == this.MaximumCount)
      {
        return AccessResult.Full;
      }

      for (var index = 0; index < ContainerIDs.Length; index++)
      {
        if (ContainerIDs[index] == 0)
        {
          this.Count++;
          this.ContainerIDs[index] = containerId;
          this.ContainerOffsets[index] = offset;

          // we don't write out the whole thing again here (just what we need to get the table consistent on disk)
          DB.Writer.BaseStream.Position = FileOffset + CountOffset;
          DB.Writer.Write(Count);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (index * 8);
          DB.Writer.Write(containerId); // count + array index
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (MaximumCount * 8) + (index * 4);
          DB.Writer.Write(offset);
          return AccessResult.Success;
        }
      }
      return AccessResult.DBError; // not found
    }

    /// <summary>
    /// Zeroes the matching slot on disk and in memory and decrements Count. It gives up with
    /// ContainerNotFound once more positive-ID slots have been passed than Count.
    /// </summary>
    public AccessResult RemoveContainer(Int64 containerId)
    {
      int emptySlot = 0;
      for (var index = 0; index < ContainerIDs.Length; index++)
      {
        if (ContainerIDs[index] == containerId)
        {
          Count--;
          ContainerIDs[index] = 0;
          ContainerOffsets[index] = 0;

          DB.Writer.BaseStream.Position = FileOffset + CountOffset;
          DB.Writer.Write(Count);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (index * 8);
          DB.Writer.Write(0L);
          DB.Writer.BaseStream.Position = FileOffset + HeaderSize + (MaximumCount * 8) + (index * 4);
          DB.Writer.Write(0);
          return AccessResult.Success;
        }
        if (ContainerIDs[index] > 0)
        {
          emptySlot++;
          if (emptySlot > Count)
          {
            return AccessResult.ContainerNotFound;
          }
        }
      }
      return AccessResult.ContainerNotFound;
    }

    /// <summary>
    /// Returns null when the ID is absent. On a hit, the container's table is read from its
    /// recorded offset into a new Container object each time.
    /// </summary>
    public Container GetContainer(Int64 containerId)
    {
      int filledSlots = 0; // if someone puts in 4 billion containers, we're in trouble
      for (var index = 0; index < ContainerIDs.Length; index++)
      {
        if (ContainerIDs[index] == containerId)
        {
          var container = new Container(this.DB, ContainerOffsets[index]);
          return container;
        }
        if (ContainerIDs[index] > 0)
        {
          filledSlots++;
          if (filledSlots > Count)
          {
            return null;
          }
        }
      }

      return null;
    }
  }
}
