/*
 * Fills buffer from startOffset by calling Read until size bytes arrive or a read returns zero,
 * and returns the count actually read.
 */
using System.IO;

namespace PELMEDEX.Ion.Serialization
{
  internal class Utils
  {
    public static int ReadBlock(Stream stream, byte[] buffer, int startOffset, int size)
    {
      int tempBytesRead;
      int relativeSizeRead = 0;

      do
      {
        relativeSizeRead += tempBytesRead = stream.Read(buffer, startOffset+relativeSizeRead, size-relativeSizeRead);
      }
      while (tempBytesRead > 0 && relativeSizeRead < size);
      return relativeSizeRead;
    }
  }
}
