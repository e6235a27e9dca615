/*
 * Wraps a native sequence of ErrorInfo entries that is read through size() and get_at(index). The
 * public constructor creates and owns the native object. Native exceptions are rethrown after
 * every call, and Dispose deletes the object once.
 */
using System;
using System.Runtime.InteropServices;

public class NestedErrorInfo : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal NestedErrorInfo(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(NestedErrorInfo obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~NestedErrorInfo() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_NestedErrorInfo(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  /// <summary>
  /// The count comes from the native side on every call.
  /// </summary>
  public uint size() {
    uint ret = i3trace_dotnet_tracing_interopPINVOKE.NestedErrorInfo_size(swigCPtr);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Each call builds a new owning ErrorInfo around the native result, so every returned wrapper is
  /// disposed on its own. No index check happens here, and the value goes straight to the native
  /// call.
  /// </summary>
  public ErrorInfo get_at(uint index) {
    ErrorInfo ret = new ErrorInfo(i3trace_dotnet_tracing_interopPINVOKE.NestedErrorInfo_get_at(swigCPtr, index), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public NestedErrorInfo() : this(i3trace_dotnet_tracing_interopPINVOKE.new_NestedErrorInfo(), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}
