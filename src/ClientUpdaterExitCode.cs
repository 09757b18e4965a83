/*
 * Exit code the updater process ends with when a fatal exception occurs.
 */
namespace SyteVia.ClientUpdater
{
  public enum ClientUpdaterExitCode
  {
    FatalExceptionOccurred = 1
  }
}
