/*
 * Holds a fixed set of UTF-8 strings packed into one byte array that the static constructor
 * transforms in place when the class is first used. Each public accessor returns one slice of that
 * array. Accessors read from a shared cache and decode their slice only on the first call. Indices
 * and offsets are fixed per accessor. The slices follow one another with no gaps and end exactly
 * at the array's 141-byte length.
 */
using System.Runtime.InteropServices;

namespace Resources
{
    [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
    internal class StringResources
    {
        /// <summary>
        /// Holds the encoded bytes until the static constructor finishes, then the decoded UTF-8
        /// bytes that every accessor slices.
        /// </summary>
        internal static byte[] EncodedBytes;

        static StringResources()
        {
            EncodedBytes = new byte[] { 194, 223, 220, 217, 148, 128, 131, 193, 205, 192, 193, 205, 206, 200, 215, 209, 128, 131, 129, 143, 139, 144, 223, 220, 222, 223, 210, 208, 213, 220, 245, 214, 233, 238, 251, 250, 174, 251, 227, 230, 231, 237, 189, 247, 180, 169, 241, 246, 255, 233, 235, 183, 176, 239, 238, 248, 225, 246, 254, 242, 243, 185, 247, 250, 132, 157, 141, 155, 157, 142, 152, 132, 141, 141, 147, 207, 133, 134, 136, 137, 137, 213, 138, 150, 139, 139, 149, 147, 149, 160, 132, 144, 130, 130, 135, 219, 165, 190, 188, 166, 168, 160, 170, 171, 171, 160, 165, 136, 136, 132, 139, 136, 147, 149, 159, 154, 159, 147, 144, 146, 156, 144, 145, 157, 154, 152, 146, 147, 102, 98, 102, 108, 126, 122, 126, 104, 97, 111, 111, 116, 98, };
            // The same operation is its own inverse: the stored value v at index i becomes v ^ i ^
            // 170. Mixing in the position means equal characters at different indices are stored
            // as different bytes.
            for (int i = 0; i < EncodedBytes.Length; i++)
            {
                EncodedBytes[i] = (byte)(EncodedBytes[i] ^ i ^ 170);
            }

            // Has one slot per accessor, indices 0 to 11. A null slot means that string has not
            // been decoded yet.
            CachedStrings = new string[12];
        }

        /// <summary>
        /// Decodes length bytes starting at offset and stores the result under index, so later
        /// calls to the same accessor skip decoding. Offset plus length must stay within the 141
        /// decoded bytes.
        /// </summary>
        private static string GetString(int index, int offset, int length)
        {
            string s = System.Text.Encoding.UTF8.GetString(EncodedBytes, offset, length);
            CachedStrings[index] = s;
            return s;
        }


        /// <summary>
        /// Is filled lazily by GetString. A slot stays null until its accessor is first called.
        /// </summary>
        internal static string[] CachedStrings;


        public static string Empty()
        {
            // Reads zero bytes, so this accessor uses no part of the array.
            return CachedStrings[0] ?? GetString(0, 0, 0);
        }


        public static string RedirectUri()
        {
            // Each accessor's offset equals the previous offset plus the previous length. For
            // example, this slice ends at 30, where TokenResponseLabel begins, and that slice ends
            // at 43, where TopicPrefix begins.
            return CachedStrings[1] ?? GetString(1, 0, 30);
        }

        public static string TokenResponseLabel()
        {
            return CachedStrings[2] ?? GetString(2, 30, 13);
        }

        public static string TopicPrefix()
        {
            return CachedStrings[3] ?? GetString(3, 43, 9);
        }

        public static string PresenceTopicSuffix()
        {
            return CachedStrings[4] ?? GetString(4, 52, 9);
        }

        public static string ConversationTopicSuffix()
        {
            return CachedStrings[5] ?? GetString(5, 61, 20);
        }

        public static string RoutingStatusTopicSuffix()
        {
            return CachedStrings[6] ?? GetString(6, 81, 14);
        }

        public static string OutOfOfficeTopicSuffix()
        {
            return CachedStrings[7] ?? GetString(7, 95, 12);
        }

        public static string BusyPresence()
        {
            return CachedStrings[8] ?? GetString(8, 107, 12);
        }

        public static string OnCallPresence()
        {
            return CachedStrings[9] ?? GetString(9, 119, 6);
        }

        public static string OfflinePresence()
        {
            return CachedStrings[10] ?? GetString(10, 125, 7);
        }

        public static string PresenceSourceId()
        {
            // Covers bytes 132 to 140, the last slice of the array.
            return CachedStrings[11] ?? GetString(11, 132, 9);
        }
    }
}
