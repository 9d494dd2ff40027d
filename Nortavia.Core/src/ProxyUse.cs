/*
 * What the Windows proxy settings do with a checked target; several findings combine as flags.
 */
namespace Nortavia.Core;

[Flags]
public enum ProxyUse
{
    Direct = 1, Self = 2, External = 4, Unknown = 8, PacPending = 16, Inactive = 32,
    FamilyExternal = 64, FamilySelf = 128, MixedOwner = 256, ProtocolMismatch = 512,
}
