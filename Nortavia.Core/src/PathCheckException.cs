/*
 * Sealed IOException subtype that is constructed from a message alone.
 */
namespace Nortavia.Core;

public sealed class PathCheckException(string message) : IOException(message);
