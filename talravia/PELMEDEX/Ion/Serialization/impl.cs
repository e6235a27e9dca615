/*
 * Defines the tag-byte layout of the binary encoding. The high nibble of each tag names the value
 * type (ETypePrefix), and the low nibble holds a type-specific subcode from one of the ESubcode
 * enums. make_binary_tag_byte joins the two halves with OR, and the extract helpers split a tag
 * back apart by masking, so a round trip holds while the subcode stays below 0x10.
 * type_prefix_as_string gives a display name for a prefix, and the class also holds a constant for
 * converting between FILETIME ticks and Unix-epoch ticks.
 */
namespace PELMEDEX.Ion.Serialization
{
  internal class impl
  {
    /// <summary>
    /// Prefixes use only the high nibble, which allows sixteen types; 0xC0 to 0xF0 are named
    /// reserved.
    /// </summary>
    public enum ETypePrefix : int
    {
      eTypePrefix_Null = 0x00,
      eTypePrefix_Boolean = 0x10,
      eTypePrefix_SignedInteger = 0x20,
      eTypePrefix_UnsignedInteger = 0x30,
      eTypePrefix_IEEE754 = 0x40,
      eTypePrefix_String = 0x50,
      eTypePrefix_AbsoluteTime = 0x60,
      eTypePrefix_RelativeTime = 0x70,
      eTypePrefix_Uuid = 0x80,
      eTypePrefix_Binary = 0x90,
      eTypePrefix_Sequence = 0xa0,
      eTypePrefix_Marker = 0xb0,
      eTypePrefix_ReservedC = 0xc0,
      eTypePrefix_ReservedD = 0xd0,
      eTypePrefix_ReservedE = 0xe0,
      eTypePrefix_ReservedF = 0xf0
    };

    public enum ESubcodeNull : byte
    {
      eSubcodeNull_Null = 0x00
    };

    public enum ESubcodeBoolean : byte
    {
      eSubcodeBoolean_false = 0x00,
      eSubcodeBoolean_true = 0x01
    };

    /// <summary>
    /// 0x00 to 0x02 name the values 0, +1 and -1 directly, and from 0x04 up the widths double at
    /// each step, from 8 to 512 bits; 0x03 is not assigned.
    /// </summary>
    public enum ESubcodeInteger : byte
    {
      eSubcodeInteger_0 = 0x00,
      eSubcodeInteger_pos1 = 0x01,
      eSubcodeInteger_neg1 = 0x02,
      eSubcodeInteger_8bits = 0x04,
      eSubcodeInteger_16bits = 0x05,
      eSubcodeInteger_32bits = 0x06,
      eSubcodeInteger_64bits = 0x07,
      eSubcodeInteger_128bits = 0x08,
      eSubcodeInteger_256bits = 0x09,
      eSubcodeInteger_512bits = 0x0a
    };

    /// <summary>
    /// From 0x04 up, the names give the float kind and a byte count: double with 2, 3, 4 or 8
    /// bytes, quadruple with 3, 4, 8 or 16; 0x03 is not assigned.
    /// </summary>
    public enum ESubcodeIEEE754 : byte
    {
      eSubcodeIEEE754_0 = 0x00,
      eSubcodeIEEE754_pos1 = 0x01,
      eSubcodeIEEE754_neg1 = 0x02,
      eSubcodeIEEE754_double_2 = 0x04,
      eSubcodeIEEE754_double_3 = 0x05,
      eSubcodeIEEE754_double_4 = 0x06,
      eSubcodeIEEE754_double_8 = 0x07,
      eSubcodeIEEE754_quadruple_3 = 0x08,
      eSubcodeIEEE754_quadruple_4 = 0x09,
      eSubcodeIEEE754_quadruple_8 = 0x0A,
      eSubcodeIEEE754_quadruple_16 = 0x0B,
    };

    public enum ESubcodeTime : byte
    {
      eSubcodeTime_Zero = 0x00,
      eSubcodeTime_Infinite = 0x01,
      eSubcodeTime_32bits = 0x04,
      eSubcodeTime_64bits = 0x05
    };

    public enum ESubcodeUuid : byte
    {
      eSubcodeUuid_Null = 0x00,
      eSubcodeUuid_128bits = 0x01
    };

    /// <summary>
    /// Sizes 1 to 7 fit in the subcode itself, 0x08 to 0x0a name the width of a length field, and
    /// 0x0b to 0x0f name chunk forms; every nibble value is used.
    /// </summary>
    public enum ESubcodeBinary : byte
    {
      eSubcodeBinary_Empty = 0x00,
      eSubcodeBinary_Size_1 = 0x01,
      eSubcodeBinary_Size_2 = 0x02,
      eSubcodeBinary_Size_3 = 0x03,
      eSubcodeBinary_Size_4 = 0x04,
      eSubcodeBinary_Size_5 = 0x05,
      eSubcodeBinary_Size_6 = 0x06,
      eSubcodeBinary_Size_7 = 0x07,
      eSubcodeBinary_Size_8bits = 0x08,
      eSubcodeBinary_Size_16bits = 0x09,
      eSubcodeBinary_Size_32bits = 0x0a,
      eSubcodeBinary_ChunkFirst_8bits = 0x0b,
      eSubcodeBinary_ChunkFirst_16bits = 0x0c,
      eSubcodeBinary_ChunkCont_8bits = 0x0d,
      eSubcodeBinary_ChunkCont_16bits = 0x0e,
      eSubcodeBinary_ChunkEnd = 0x0f
    };

    /// <summary>
    /// Counts 1 to 7 are inline, 0x08 to 0x0b name count-field widths, 0x0c and 0x0d are
    /// unassigned, and the separator and end take the top two nibble values.
    /// </summary>
    public enum ESubcodeSequence : byte
    {
      eSubcodeSequence_Start = 0x00,
      eSubcodeSequence_Count_1 = 0x01,
      eSubcodeSequence_Count_2 = 0x02,
      eSubcodeSequence_Count_3 = 0x03,
      eSubcodeSequence_Count_4 = 0x04,
      eSubcodeSequence_Count_5 = 0x05,
      eSubcodeSequence_Count_6 = 0x06,
      eSubcodeSequence_Count_7 = 0x07,
      eSubcodeSequence_Count_8bits = 0x08,
      eSubcodeSequence_Count_16bits = 0x09,
      eSubcodeSequence_Count_32bits = 0x0a,
      eSubcodeSequence_Count_64bits = 0x0b,
      eSubcodeSequence_Separator = 0x0e,
      eSubcodeSequence_End = 0x0f
    };

    /// <summary>
    /// The four size subcodes run from 8 to 64 bits at 0x04 to 0x07, between the start at 0x00 and
    /// the end at 0x0f.
    /// </summary>
    public enum ESubcodeMarker : byte
    {
      eSubcodeMarker_Start = 0x00,
      eSubcodeMarker_Size_8bits = 0x04,
      eSubcodeMarker_Size_16bits = 0x05,
      eSubcodeMarker_Size_32bits = 0x06,
      eSubcodeMarker_Size_64bits = 0x07,
      eSubcodeMarker_End = 0x0f
    };

    /// <summary>
    /// Difference, in 100-nanosecond ticks, between the FILETIME origin and the Unix epoch.
    /// </summary>
    public const long FILETIME_TO_EPOCH_OFFSET = 116444736000000000L;

    public static byte make_binary_tag_byte(impl.ETypePrefix typePrefix, byte typeSpecific)
    {
      // The subcode must be below 0x10, or its bits spill into the prefix nibble; for example,
      // Sequence 0xa0 OR End 0x0f gives 0xaf.
      return (byte)((byte)typePrefix | typeSpecific);
    }

    public static string type_prefix_as_string(impl.ETypePrefix prefix)
    {
      // Every declared prefix has a case, so the default is reached only by cast values such as
      // 0x05, which return "##UNKNOWN##".
      switch (prefix)
      {
        case impl.ETypePrefix.eTypePrefix_Null:
          return "Null";

        case impl.ETypePrefix.eTypePrefix_Boolean:
          return "Boolean";

        case impl.ETypePrefix.eTypePrefix_SignedInteger:
          return "SignedInteger";

        case impl.ETypePrefix.eTypePrefix_UnsignedInteger:
          return "UnsignedInteger";

        case impl.ETypePrefix.eTypePrefix_IEEE754:
          return "IEEE754";

        case impl.ETypePrefix.eTypePrefix_String:
          return "String";

        case impl.ETypePrefix.eTypePrefix_AbsoluteTime:
          return "AbsoluteTime";

        case impl.ETypePrefix.eTypePrefix_RelativeTime:
          return "RelativeTime";

        case impl.ETypePrefix.eTypePrefix_Uuid:
          return "Uuid";

        case impl.ETypePrefix.eTypePrefix_Binary:
          return "Binary";

        case impl.ETypePrefix.eTypePrefix_Sequence:
          return "Sequence";

        case impl.ETypePrefix.eTypePrefix_Marker:
          return "Marker";

        case impl.ETypePrefix.eTypePrefix_ReservedC:
          return "ReservedC";

        case impl.ETypePrefix.eTypePrefix_ReservedD:
          return "ReservedD";

        case impl.ETypePrefix.eTypePrefix_ReservedE:
          return "ReservedE";

        case impl.ETypePrefix.eTypePrefix_ReservedF:
          return "ReservedF";

        default:
          return "##UNKNOWN##";
      }
    }

    public static ETypePrefix type_prefix_from_binary_tag_byte(byte value)
    {
      // Masking clears the subcode nibble, so 0xaf yields 0xa0, which is Sequence.
      return (ETypePrefix)(value & 0xF0);
    }

    public static ETypePrefix type_prefix_from_binary_tag_byte(int value)
    {
      // The int mask also drops any bits above 0xFF, so -1 yields 0xF0, which is ReservedF.
      return (ETypePrefix)(value & 0xF0);
    }

    public static int subcode_from_binary_tag_byte(byte value)
    {
      // Keeps only the low nibble, so 0xaf yields 15.
      return value & 0x0F;
    }

    public static int subcode_from_binary_tag_byte(int value)
    {
      return value & 0x0F;
    }
  }
}
