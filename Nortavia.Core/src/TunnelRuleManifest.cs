/*
 * The size and SHA-256 of the two geo rule files that follow a TUN plan on the pipe.
 */
namespace Nortavia.Core;

public sealed record TunnelRuleManifest(long SiteLength, string SiteHash, long IpLength, string IpHash);
