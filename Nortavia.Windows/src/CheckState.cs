/*
 * Lists each state a check can report, with explicit integer values.
 */
namespace Nortavia.Windows;

internal enum CheckState
{
    /// <summary>
    /// Zero, so an unassigned CheckState defaults to Waiting.
    /// </summary>
    Waiting = 0,
    Running = 1,
    Passed = 2,
    Failed = 3,
    Permission = 4,
    Unverified = 5,
    NotReady = 6,
    Skipped = 7,
    NotApplicable = 8,
    Stale = 9,
    Cancelled = 10,
    Observed = 11,
}
