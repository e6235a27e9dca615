/*
 * Wraps a native 64-bit integer context attribute, and its public constructor allocates and owns
 * that native object. create(long) hands back a new owning ContextAttributeTracer. Each native
 * call is followed by a pending-exception check that rethrows in managed code. Dispose runs
 * explicitly or from the finalizer and deletes the native object once.
 */
using System;
using System.Runtime.InteropServices;

public class ContextAttribute_Int64 : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ContextAttribute_Int64(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ContextAttribute_Int64 obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ContextAttribute_Int64() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ContextAttribute_Int64(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public ContextAttribute_Int64(string name, string description, string displayFormat) : this(i3trace_dotnet_tracing_interopPINVOKE.new_ContextAttribute_Int64(name, description, displayFormat), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  public ContextAttributeTracer create(long value) {
    // The true flag gives the returned tracer ownership, so its Dispose or finalizer deletes the
    // native tracer.
    ContextAttributeTracer ret = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.ContextAttribute_Int64_create(swigCPtr, value), true);
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}
