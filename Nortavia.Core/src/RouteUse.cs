/*
 * Which kind of interface carries the route to a checked address; several findings combine as
 * flags.
 */
namespace Nortavia.Core;

[Flags]
public enum RouteUse { Physical = 1, Self = 2, Virtual = 4, Unknown = 8, NoRoute = 16, PointToPoint = 32 }
