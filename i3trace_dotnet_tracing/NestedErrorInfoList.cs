/*
 * Wraps a native sequence of NestedErrorInfo entries, which are themselves sequences of ErrorInfo.
 * The public constructor creates and owns the native object. size() and get_at(index) read it one
 * native call at a time, and Dispose deletes it once.
 */
using System;
using System.Runtime.InteropServices;

public class NestedErrorInfoList : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal NestedErrorInfoList(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(NestedErrorInfoList obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~NestedErrorInfoList() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_NestedErrorInfoList(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public uint size() {
    uint ret = i3trace_dotnet_tracing_interopPINVOKE.NestedErrorInfoList_size(swigCPtr);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  /// <summary>
  /// Returns a fresh owning NestedErrorInfo for each call, so two calls with the same index give
  /// two wrappers. The index is passed to the native call without a managed range check.
  /// </summary>
  public NestedErrorInfo get_at(uint index) {
    NestedErrorInfo ret = new NestedErrorInfo(i3trace_dotnet_tracing_interopPINVOKE.NestedErrorInfoList_get_at(swigCPtr, index), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

  public NestedErrorInfoList() : this(i3trace_dotnet_tracing_interopPINVOKE.new_NestedErrorInfoList(), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

}
