/*
 * Reverses byte arrays in place on little-endian hosts; to and from big-endian are the same
 * reversal.
 */
namespace PELMEDEX.Ion.Serialization
{
  using System;

  internal class intrinsics
  {
    public static void to_big_endian(byte[] input)
    {
      if (BitConverter.IsLittleEndian)
      {
        Array.Reverse(input);
      }
    }

    public static void from_big_endian(byte[] input)
    {
      if (BitConverter.IsLittleEndian)
      {
        Array.Reverse(input);
      }
    }
  }
}
