/*
 * One owner's upload and download bytes within one five-minute bucket.
 */
namespace Nortavia.Core.ProcessUsage;

public sealed record ProcessTrafficDelta(string Owner,string Name,long Upload,long Download,long Bucket);
