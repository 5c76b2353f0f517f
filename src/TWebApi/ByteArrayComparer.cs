/*
 * Supplies content-based equality and hashing for byte arrays so they can serve as dictionary
 * keys. The cache classes pass it to ConcurrentDictionary so that two arrays holding the same
 * bytes find one entry.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace TWebApi
{
  public class ByteArrayComparer : IEqualityComparer<byte[]>
  {
    public int GetHashCode(byte[] bytes)
    {
      if (bytes == null)
        return 0;

      unchecked
      {
        // Polynomial hash over every byte, wrapping on overflow: for {1, 2} it runs 17*31+1 = 528,
        // then 528*31+2 = 16370; an empty array gives 17 and null gives 0.
        int hash = 17;
        for (int i = 0; i < bytes.Length; i++)
        {
          hash = hash * 31 + bytes[i];
        }
        return hash;
      }
    }

    public unsafe bool Equals(byte[] obj1, byte[] obj2)
    {
      // Any null argument, even both, yields false; unequal lengths end the check early.
      if (obj1 == null || obj2 == null || obj1.Length != obj2.Length)
        return false;

      fixed (byte* ptr1 = obj1, ptr2 = obj2)
      {
        byte* p1 = ptr1, p2 = ptr2;
        int n = obj1.Length;

        // Compare 8 bytes at a time
        for (int i = 0; i < n / 8; i++)
        {
          // Reads eight bytes per step, then the low bits of n cover the tail: n = 15 checks one
          // long, one int, one short and one byte.
          if (*(long*)p1 != *(long*)p2)
            return false;
          p1 += 8;
          p2 += 8;
        }

        // Compare remaining bytes
        if ((n & 4) != 0)
        {
          if (*(int*)p1 != *(int*)p2)
            return false;

          p1 += 4;
          p2 += 4;
        }

        if ((n & 2) != 0)
        {
          if (*(short*)p1 != *(short*)p2)
            return false;

          p1 += 2;
          p2 += 2;
        }

        if ((n & 1) != 0)
        {
          if (*p1 != *p2)
            return false;
        }
      }

      return true;
    }
  }
}
