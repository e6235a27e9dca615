/*
 * Wraps a native pointer-valued context attribute, and its public constructor creates and owns
 * that native object. create(value) yields an owning ContextAttributeTracer for one value. Native
 * failures reported through the pending-exception slot are rethrown after each call. Dispose
 * deletes the native object once and then clears the handle.
 */
using System;
using System.Runtime.InteropServices;

public class ContextAttribute_Pointer : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ContextAttribute_Pointer(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ContextAttribute_Pointer obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ContextAttribute_Pointer() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ContextAttribute_Pointer(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public ContextAttribute_Pointer(string name, string description, string displayFormat) : this(i3trace_dotnet_tracing_interopPINVOKE.new_ContextAttribute_Pointer(name, description, displayFormat), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  /// <summary>
  /// The pointer is taken as a 64-bit unsigned integer, not as an IntPtr.
  /// </summary>
  public ContextAttributeTracer create(ulong value) {
    ContextAttributeTracer ret = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.ContextAttribute_Pointer_create(swigCPtr, value), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}
