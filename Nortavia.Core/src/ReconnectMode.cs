/*
 * What recovery may switch to when the current line fails. Stored as its number.
 */
namespace Nortavia.Core;

public enum ReconnectMode { Off, SameGroup, SameRegion, LowestLatency, OriginalLine }
