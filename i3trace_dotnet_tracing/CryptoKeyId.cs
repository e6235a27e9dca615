/*
 * Wraps a native key identifier built from a category string and an instance string. The public
 * constructor creates and owns the native object, and the two accessors read those strings back
 * from it. A pending native exception is checked and rethrown after each call. Dispose deletes the
 * native object at most once.
 */
using System;
using System.Runtime.InteropServices;

public class CryptoKeyId : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal CryptoKeyId(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(CryptoKeyId obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~CryptoKeyId() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_CryptoKeyId(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Both strings go to the native constructor, and this wrapper owns the result.
  /// </summary>
  public CryptoKeyId(string category, string instance) : this(i3trace_dotnet_tracing_interopPINVOKE.new_CryptoKeyId(category, instance), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// Each call reads the value from the native object instead of keeping a managed copy.
  /// </summary>
  public string category() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.CryptoKeyId_category(swigCPtr);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public string instance() {
    string ret = i3trace_dotnet_tracing_interopPINVOKE.CryptoKeyId_instance(swigCPtr);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}
