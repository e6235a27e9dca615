// File used to wrap ContextAttributeTracer objects in a disposable class.
// This will call release on the ContextAttributeTracer

using System;


/// <summary>
/// Dispose releases the wrapped tracer, which must not be null. Finalization alone never calls
/// release().
/// </summary>
public sealed class ContextAttributeValue
    : IDisposable
{
  bool disposed = false;
  ContextAttributeTracer m_contextAttributeTracer;


  public ContextAttributeValue(ContextAttributeTracer tracer)
  {
    m_contextAttributeTracer = tracer;
  }

  /// <summary>
  /// Lets a create(...) result be assigned directly, for example in a using statement.
  /// </summary>
  public static implicit operator ContextAttributeValue(ContextAttributeTracer tracer)
  {
    return new ContextAttributeValue(tracer);
  }

  ~ContextAttributeValue()
  {
    Dispose(false);
  }

  public void Dispose()
  {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  public void Dispose(bool disposing)
  {
    if(!this.disposed)
    {
      if(disposing)
      {
        m_contextAttributeTracer.release();
        m_contextAttributeTracer = null;
      }
    }

    disposed = true;
  }
}
