/*
 * Wraps a native attribute object through a handle: the public constructor creates and owns it,
 * create passes a Guid to native code and returns an owned tracer, and Dispose or the finalizer
 * frees it once.
 */
using System;
using System.Runtime.InteropServices;

public class ContextAttribute_Uuid : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  public ContextAttributeTracer create(Guid value) {
    // Guid.ToByteArray gives 16 bytes, which the private overload hands to native code.
    return create(value.ToByteArray());
  }

  internal ContextAttribute_Uuid(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ContextAttribute_Uuid obj) {
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ContextAttribute_Uuid() {
    Dispose();
  }

  public virtual void Dispose() {
    lock(this) {
      if(swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          // Clearing ownership before the delete, under the lock, means a second Dispose or the
          // finalizer cannot delete the native object again.
          swigCMemOwn = false;
          i3trace_dotnet_tracing_interopPINVOKE.delete_ContextAttribute_Uuid(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
      GC.SuppressFinalize(this);
    }
  }

  public ContextAttribute_Uuid(string name, string description, string displayFormat) : this(i3trace_dotnet_tracing_interopPINVOKE.new_ContextAttribute_Uuid(name, description, displayFormat), true) {
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
  }

  private ContextAttributeTracer create(byte[] value) {
    ContextAttributeTracer ret = new ContextAttributeTracer(i3trace_dotnet_tracing_interopPINVOKE.ContextAttribute_Uuid_create(swigCPtr, value), true);
    // Errors raised in native code surface here as a managed exception.
    if (i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Pending) throw i3trace_dotnet_tracing_interopPINVOKE.SWIGPendingException.Retrieve();
    return ret;
  }

}
