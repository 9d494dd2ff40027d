/*
 * Immutable progress report; only Stage is required, and the other fields have defaults.
 */
namespace Nortavia.Core;

public sealed record RulePreparationProgress(string Stage, string? File = null,
    long Received = 0, long? Total = null, int FileNumber = 0)
{
}
