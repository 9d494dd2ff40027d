/*
 * Record of one process's traffic: owner, name, upload, download, estimated, unrated.
 */
namespace Nortavia.Core.ProcessUsage;

public sealed record ProcessUsageRow(string Owner, string Name, long Upload, long Download, double Estimated, long Unrated);
