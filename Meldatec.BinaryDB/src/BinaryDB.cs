/*
 * Sorts stored blocks into size classes and keeps, for each class, a fixed-capacity on-disk list
 * of free block offsets so released space can be reused. FreeListIndex stores its state at
 * FileOffset in this layout: one Int32 count per entry of DB.BlockSizes, then MaximumCount uint
 * offset slots per class. Allocate picks the first class in array order that can hold the request.
 * It takes a recorded free offset when there is one, otherwise new space at DB.EmptyOffset. Free
 * puts a released block back into its class, and both paths rewrite only the changed count and
 * slot on disk. Main runs a write, remove and read workload against a test file.
 */
using System.Collections.Generic;

namespace Meldatec.BinaryDB
{
  public enum OpenResult
  {
    Success,
    FileNotFound,
    InvalidVersion,
    DBError,
  }

  public enum AccessResult
  {
    Success,
    ItemMismatch,
    TooLarge,
    ContainerNotFound,
    ItemNotFound,
    Full,
    ParameterError,
    DBError
  }
  class FreeListIndex
  {
    private const int HeaderSize = 0;
    public readonly BinaryDBConnection DB;
    public readonly uint FileOffset;
    public readonly int MaximumCount;
    /// <summary>
    /// Counts[i] tracks how many nonzero entries Offsets[i] holds; a zero entry marks an empty
    /// slot, so offset 0 can never be recorded as free.
    /// </summary>
    public readonly int[] Counts;
    public readonly uint[][] Offsets;

    public static FreeListIndex Create(BinaryDBConnection db, uint fileOffset)
    {
      FreeListIndex result = new FreeListIndex(db, fileOffset, true);
      return result;
    }
    public static FreeListIndex Read(BinaryDBConnection db, uint fileOffset)
    {
      FreeListIndex result = new FreeListIndex(db, fileOffset);
      return result;
    }
    /// <summary>
    /// Builds empty lists sized from the connection and immediately writes a zeroed layout at
    /// fileOffset, so a later Read finds valid counts and slots.
    /// </summary>
    private FreeListIndex(BinaryDBConnection db, uint fileOffset, bool create)
    {
      DB = db;
      FileOffset = fileOffset;
      MaximumCount = DB.MaximumFreeCount;
      Counts = new int[DB.BlockSizes.Length];
      Offsets = new uint[DB.BlockSizes.Length][];
      for (int i = 0; i < Offsets.Length; i++)
      {
        Offsets[i] = new uint[MaximumCount];
      }
      this.Write(true);
    }
    /// <summary>
    /// Reads the layout written by Write: counts first, then each class's MaximumCount slots in one
    /// bulk read copied through a uint pointer. The buffer from GetLargeBuffer must hold at least
    /// MaximumCount * 4 bytes.
    /// </summary>
    private unsafe FreeListIndex(BinaryDBConnection db, uint fileOffset)
    {
      DB = db;
      FileOffset = fileOffset;
      MaximumCount = DB.MaximumFreeCount;
      DB.Reader.BaseStream.Position = fileOffset;
      Counts = new int[DB.BlockSizes.Length];
      for (int i = 0; i < Counts.Length; i++)
      {
        Counts[i] = DB.Reader.ReadInt32();
      }
      Offsets = new uint[DB.BlockSizes.Length][];
      for (int i = 0; i < Offsets.Length; i++)
      {
        Offsets[i] = new uint[MaximumCount];
      }
      byte[] tempBuffer = DB.GetLargeBuffer();
      for (int i = 0; i < Offsets.Length; i++)
      {
        uint[] freeOffsets = Offsets[i];
        DB.Reader.Read(tempBuffer, 0, MaximumCount * sizeof(uint));
        fixed (byte* arrayPtr = &tempBuffer[0])
        {
          uint* offsetPtr = (uint*)arrayPtr;
          for (int j = 0; j < freeOffsets.Length; j++)
          {
            freeOffsets[j] = *offsetPtr++;
          }
        }
      }
    }
    /// <summary>
    /// With 3 classes and MaximumCount 1024, this writes 12 bytes of counts plus 3 * 4096 bytes of
    /// slots, 12300 bytes in all.
    /// </summary>
    public unsafe void Write(bool writeZeros)
    {
      DB.Writer.BaseStream.Position = FileOffset;
      for (int i = 0; i < Counts.Length; i++)
      {
        DB.Writer.Write(Counts[i]);
      }
      // The create path copies the zero buffer's bytes for every class instead of the in-memory
      // arrays.
      if (writeZeros)
      {
        byte[] tempBuffer = DB.GetZeroBuffer();
        for (int i = 0; i < Offsets.Length; i++)
        {
          DB.Writer.Write(tempBuffer, 0, MaximumCount * sizeof(uint));
        }
      }
      else
      {
        byte[] tempBuffer = DB.GetLargeBuffer();
        for (int i = 0; i < Offsets.Length; i++)
        {
          uint[] freeOffsets = Offsets[i];
          fixed (byte* arrayPtr = &tempBuffer[0])
          {
            uint* offsetPtr = (uint*)arrayPtr;
            for (int j = 0; j < freeOffsets.Length; j++)
            {
              *offsetPtr++ = freeOffsets[j];
            }
          }
          DB.Writer.Write(tempBuffer, 0, MaximumCount * sizeof(uint));
        }
      }
    }

    /// <summary>
    /// A class fits when desiredSize plus 28 reserved bytes is at most its interior size. For
    /// example, 2048 + 28 = 2076 ≤ 8192 picks the 8192 class. Only that first fitting class's free
    /// list is tried; larger classes are never searched. With a largest size of 32768, a
    /// desiredSize of 32741 needs 32769 and yields TooLarge.
    /// </summary>
    public AccessResult Allocate(int desiredSize, out uint offset, out int blockSize)
    {
      offset = 0;
      blockSize = 0;
      for (int i = 0; i < DB.BlockSizes.Length; i++)
      {
        int interiorSize = DB.BlockSizes[i];
        if (desiredSize + (7 * 4) <= interiorSize)
        {
          //We know this is a place where the new block can fit
          AccessResult result = TryAllocate(i, out offset);
          if (result == AccessResult.Success)
          {
            //Got an old one, woot!
            DB.ReuseCount++;
            blockSize = interiorSize;
            return AccessResult.Success;
          }
          else if (result == AccessResult.DBError)
          {
            return AccessResult.DBError;
          }
          else //result must be equal to AccessResult.ItemNotFound
          {
            //Allocate a new block
            DB.AllocateCount++;
            blockSize = interiorSize;
            // The new block's offset is taken from DB.EmptyOffset before DB.Allocate is called
            // with the block size.
            offset = DB.EmptyOffset;
            DB.Allocate(blockSize);
            return AccessResult.Success;
          }
        }
      }
      return AccessResult.TooLarge;
    }
    private bool IsFree(uint offset, int blockIndex)
    {
      if (Counts[blockIndex] == 0)
      {
        return false;
      }
      foreach (uint value in Offsets[blockIndex])
      {
        if (value == offset)
        {
          return true;
        }
      }
      return false;
    }
    /// <summary>
    /// Takes the first nonzero slot and clears it both in memory and on disk. DBError means the
    /// count was nonzero but no slot held an offset.
    /// </summary>
    private AccessResult TryAllocate(int blockIndex, out uint offset)
    {
      offset = uint.MaxValue;
      if (Counts[blockIndex] == 0)
      {
        return AccessResult.ItemNotFound;
      }
      uint[] offsets = Offsets[blockIndex];
      for (int i = 0; i < offsets.Length; i++)
      {
        if (offsets[i] != 0)
        {
          Counts[blockIndex]--;
          offset = offsets[i];
          offsets[i] = 0;
          DB.Writer.BaseStream.Position = FileOffset + blockIndex * sizeof(uint);
          DB.Writer.Write(Counts[blockIndex]);
          // The slot address skips the count area and earlier classes. With 3 classes,
          // MaximumCount 1024, blockIndex 1 and i 5, it is FileOffset + 12 + 4096 + 20.
          DB.Writer.BaseStream.Position = FileOffset + DB.BlockSizes.Length * sizeof(uint) + MaximumCount * sizeof(uint) * blockIndex + i * sizeof(uint);
          DB.Writer.Write((uint)0);
          return AccessResult.Success;
        }
      }
      return AccessResult.DBError;
    }
    /// <summary>
    /// blockSize must exactly equal a BlockSizes entry. A false return means the offset was not
    /// recorded, either because of an unknown size or a full list.
    /// </summary>
    public bool Free(uint offset, int blockSize)
    {
      int selectedBlockIndex = -1;
      for (int i = 0; i < DB.BlockSizes.Length; i++)
      {
        if (blockSize == DB.BlockSizes[i])
        {
          selectedBlockIndex = i;
          break;
        }
      }
      if (selectedBlockIndex == -1) //Not a valid free space block size for this DB
      {
        return false;
      }
      if (Counts[selectedBlockIndex] == MaximumCount)
      {
        return false; //No room left in the list
      }
      DB.FreeCount++;
      uint[] offsets = Offsets[selectedBlockIndex];
      for (int i = 0; i < offsets.Length; i++)
      {
        // The first empty slot receives the offset, and the new count and slot are written at the
        // same addresses TryAllocate uses.
        if (offsets[i] == 0)
        {
          Counts[selectedBlockIndex]++;
          offsets[i] = offset;
          DB.Writer.BaseStream.Position = FileOffset + selectedBlockIndex * sizeof(uint);
          DB.Writer.Write(Counts[selectedBlockIndex]);
          DB.Writer.BaseStream.Position = FileOffset + DB.BlockSizes.Length * sizeof(uint) + MaximumCount * sizeof(uint) * selectedBlockIndex + i * sizeof(uint);
          DB.Writer.Write(offset);
          return true;
        }
      }
      return false;
    }
  }

  class Program
  {
    static void Main(string[] args)
    {
      // Three size classes are configured; each 2048-byte payload below fits the 8192 class.
      BinaryDBConnection db = new BinaryDBConnection(new int[] { 8192, 16384, 32768 }, 16384, 1024, 5120, false);
      db.Open("test.bin", true);
      byte[] tempBuffer = new byte[2048];
      for (int i = 0; i < tempBuffer.Length; i++)
        tempBuffer[i] = (byte)(i % 255);
      // Writes 999 records with keys 1 through 999, then repeats with a different third argument
      // before removing them.
      for (int i = 1; i < 1000; i++)
        db.Write(1, i, 3, tempBuffer.Length, tempBuffer);

      for (int i = 1; i < 1000; i++)
        db.Write(1, i, 4, tempBuffer.Length, tempBuffer);
      for (int i = 1; i < 1000; i++)
        db.Remove(1, i);
      for (int i = 1; i < 1000; i++)
        db.Write(2, i, 3, tempBuffer.Length, tempBuffer);
      // Removes with the single-argument overload after container 2 was filled.
      db.Remove(2);

      tempBuffer = new byte[2048];
      // Reads back keys 1 through 999 of container 2 after the removal; neither the result nor
      // bytesRead is checked.
      for (int i = 1; i < 1000; i++)
      {
        int bytesRead;
        db.Read(2, i, 3, tempBuffer.Length, tempBuffer, out bytesRead);
      }
    }

  }
}
