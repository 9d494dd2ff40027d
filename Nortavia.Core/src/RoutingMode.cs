/*
 * Rule sends traffic through the split rules (smart split); Global sends all of it through the
 * line. Stored by its number.
 */
namespace Nortavia.Core;

public enum RoutingMode { Rule = 0, Global = 1 }
