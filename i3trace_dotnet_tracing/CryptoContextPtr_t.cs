/*
 * Holds a native object created by a parameterless native constructor and owned by this wrapper.
 * Dispose, explicit or from the finalizer, deletes the object at most once.
 */
using System;
using System.Runtime.InteropServices;

public class CryptoContextPtr_t : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal CryptoContextPtr_t(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(CryptoContextPtr_t obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~CryptoContextPtr_t() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_CryptoContextPtr_t(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// Allocates the native object with ownership set, so disposing this wrapper deletes it.
  /// </summary>
  public CryptoContextPtr_t() : this(i3trace_dotnet_tracing_interopPINVOKE.new_CryptoContextPtr_t(), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}
