/*
 * Converts strings between managed text and zero-terminated UTF-8 buffers in unmanaged memory for
 * P/Invoke custom marshaling. Managed-to-native allocates with AllocHGlobal and appends a zero
 * byte, and CleanUpNativeData frees such buffers. Native-to-managed scans to the first zero byte
 * and decodes the bytes before it.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace swighelper
 {
     public class UTF8Marshaler : ICustomMarshaler
     {
         private UTF8Encoding m_encoding = null;

         public UTF8Marshaler()
             : base()
         {
             // No byte order mark is emitted, and invalid bytes are replaced instead of causing a
             // throw.
             m_encoding = new System.Text.UTF8Encoding(false, false);
         }
         /// <summary>
         /// One shared instance is returned whatever the cookie, so the marshaler keeps no per-call
         /// state.
         /// </summary>
         static UTF8Marshaler s_instance = new UTF8Marshaler();
         public static ICustomMarshaler GetInstance(string cookie)
         {
             return s_instance;
         }
         public void CleanUpManagedData(object ManagedObj)
         {
         }
         public void CleanUpNativeData(IntPtr pNativeData)
         {
             // Frees buffers created by AllocHGlobal in MarshalManagedToNative.
             Marshal.FreeHGlobal(pNativeData);
         }
         public int GetNativeDataSize()
         {
             throw new NotImplementedException("GetNativeDataSize() is not implemented");
         }
         public IntPtr MarshalManagedToNative(object ManagedObj /* string */)
         {
             IntPtr pNativeData;

             // Null and empty strings both become a one-byte buffer that holds only the
             // terminator.
             if (ManagedObj != null && (ManagedObj as string != string.Empty))
             {
                 byte[] StringBytes = m_encoding.GetBytes(ManagedObj as string);
                 // One byte is added for the zero terminator. For example, "é" encodes to 2 bytes,
                 // so 3 are allocated.
                 pNativeData = Marshal.AllocHGlobal(StringBytes.Length + 1);
                 Marshal.Copy(StringBytes, 0, pNativeData, StringBytes.Length);
                 Marshal.WriteByte(pNativeData, StringBytes.Length, 0);
             }
             else
             {
                 pNativeData = Marshal.AllocHGlobal(1);
                 Marshal.WriteByte(pNativeData, 0, 0);
             }

             return pNativeData;
         }
         public object MarshalNativeToManaged(IntPtr pNativeData)
         {
             int StringLength = -1;
             byte ThisByte = 0;

             // Determine the end of the string.
             do
             {
                 // Starting from -1, the loop ends with StringLength equal to the number of bytes
                 // before the first zero. For example, "ab" followed by a zero byte gives 2.
                 StringLength++;
                 ThisByte = Marshal.ReadByte(pNativeData, StringLength);
             }
             while (ThisByte != 0);

             // Empty string?
             if (StringLength == 0)
             {
                 return string.Empty;
             }
             // Have a valid string, create the array to store the bytes.
             byte[] StringBytes = new byte[StringLength];
             Marshal.Copy(pNativeData, StringBytes, 0, StringLength);

             string ManagedString = m_encoding.GetString(StringBytes);
             return ManagedString;
         }
     }
 }
