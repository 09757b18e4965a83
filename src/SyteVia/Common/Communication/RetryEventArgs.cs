/*
 * Passes a download failure to Retry handlers; Retry starts false, and setting it true requests
 * another attempt.
 */
using System;

namespace SyteVia.Common.Communication
{
  public delegate void RetryEventHandler(object sender, RetryEventArgs e);

  public class RetryEventArgs : EventArgs
  {
    public RetryEventArgs(Exception exception)
    {
      Exception = exception;
    }

    public Exception Exception { get; private set; }

    public bool Retry { get; set; }
  }
}
