/*
 * Wraps a native 32-bit integer context attribute, and its public constructor creates and owns
 * that native object. create(value) returns a ContextAttributeTracer that owns the native result
 * it wraps. After each native call, a pending native exception is rethrown as a managed one.
 * Dispose deletes the native object at most once.
 */
using System;
using System.Runtime.InteropServices;

public class ContextAttribute_Int32 : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ContextAttribute_Int32(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ContextAttribute_Int32 obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ContextAttribute_Int32() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // Ownership is cleared before the delete call, so a repeated or concurrent Dispose
          // cannot delete the same native object twice.
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ContextAttribute_Int32(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public ContextAttribute_Int32(string name, string description, string displayFormat) : this(i3trace_dotnet_tracing_interopPINVOKE.new_ContextAttribute_Int32(name, description, displayFormat), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public ContextAttributeTracer create(int value) {
    ContextAttributeTracer ret = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.ContextAttribute_Int32_create(swigCPtr, value), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}
