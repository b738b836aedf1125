/*
 * String constants for the state of a history entry, from running to a final result.
 */
namespace Garsato.Storage.History;

public static class HistoryStatus
{
  public const string Running = "Running";
  public const string Succeeded = "Succeeded";
  public const string Blocked = "Blocked";
  public const string Failed = "Failed";
  public const string Cancelled = "Cancelled";
  public const string NotStarted = "NotStarted";
}
