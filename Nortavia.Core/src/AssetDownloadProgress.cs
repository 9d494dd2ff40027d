/*
 * Holds download progress values, where only Stage is required and the byte counts default to zero
 * and null.
 */
namespace Nortavia.Core;

public sealed record AssetDownloadProgress(
    string Stage,
    long Received = 0,
    long? Total = null);
