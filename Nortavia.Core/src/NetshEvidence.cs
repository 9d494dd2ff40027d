/*
 * Holds sanitised netsh diagnostics. DescribeLine reduces each raw output line to a known message,
 * a code= marker, EMPTY or REDACTED, and DescribeCommand replaces every argument outside a fixed
 * allow-list with <arg>. Valid accepts a record only when its command and both outputs are built
 * from those same vocabularies and the adapter evidence is valid too. Line formats the record for
 * a log.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Nortavia.Core;

public sealed record NetshEvidence(string Stdout, string Stderr, AdapterEvidence Adapter, string Command = "netsh") {
    private static readonly string[] known = [
        "Access is denied",
        "拒绝访问",
        "The parameter is incorrect",
        "参数错误",
        "参数不正确",
        "Element not found",
        "找不到元素",
        "找不到指定的元素",
        "The system cannot find the file specified",
        "系统找不到指定的文件",
        "The requested operation requires elevation",
        "请求的操作需要提升",
        "The requested operation requires elevation (Run as administrator)",
        "请求的操作需要提升(作为管理员运行)",
        "The interface does not exist",
        "接口不存在",
        "The system cannot find the interface specified",
        "系统找不到指定的接口",
        "A device attached to the system is not functioning",
        "连到系统上的设备没有发挥作用",
        "The interface is unknown",
        "接口未知",
        "The object already exists",
        "对象已存在",
        "The filename, directory name, or volume label syntax is incorrect",
        "文件名、目录名或卷标语法不正确",
        "The request is not supported",
        "不支持该请求",
        "The system cannot find the path specified",
        "系统找不到指定的路径",
        "The following command was not found",
        "The system cannot find the device specified",
        "系统找不到指定的设备",
    ];
    /// <summary>
    /// Matches a whole line made of an English or Chinese error label, an optional half- or
    /// full-width colon and a hex or decimal code, optionally followed by "has occurred"; for
    /// example, "Error code: 0x5" captures 0x5.
    /// </summary>
    private static readonly Regex codeLine = new(@"^(?:Error(?: code)?|System error|Win32 error|错误(?:代码)?|系统错误)\s*[:：]?\s*(0x[0-9a-f]{1,8}|[0-9]{1,10})(?:\s+has occurred)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static bool Code(string text) => Regex.IsMatch(text, @"\Acode=(?:0x[0-9A-Fa-f]{1,8}|[0-9]{1,10})\z");
    /// <summary>
    /// Accepts 1 to 180 characters in at most three '|'-separated parts. Each part must be a marker
    /// word, a known message in its exact casing, or code=N; for example, "REDACTED|code=0x5"
    /// passes.
    /// </summary>
    private static bool Safe(string text) {
        if (text is null || text.Length == 0 || text.Length > 180) return false;
        var markers = text.Split('|');
        return markers is { Length: <= 3 } && markers.All(p => p is "EMPTY" or "REDACTED" or "TRUNCATED" or "UNAVAILABLE"
            || known.Contains(p) || Code(p));
    }
    private static bool Argument(string value) => value
        is "ipv4" or "ipv6" or "set" or "add" or "delete" or "interface" or "address" or "route" or "dnsservers"
        or "store=active" or "source=static" or "dadtransmits=0" or "validate=no" or "metric=1"
        or "mtu=9000";
    internal static string DescribeCommand(string[] args) => "netsh " + string.Join(' ', args.Select(a => Argument(a) ? a : "<arg>"));
    public bool Valid() {
        // The first token must be netsh, and every later space-separated token must be <arg> or an
        // allowed argument. A null Adapter makes the result false.
        if (Command is null || Command.Length > 175) return false;
        var commandParts = Command.Split(' ');
        if (commandParts is { Length: >= 1 } && commandParts[0] == "netsh")
            { var args = commandParts[1..];
            if (args.All(a => a == "<arg>" || Argument(a)) && Safe(Stdout) && Safe(Stderr))
                return Adapter?.Valid() == true; }
        return false;
    }
    /// <summary>
    /// EXIT_ONLY is appended only when both outputs are EMPTY.
    /// </summary>
    public string Line() => $"cmd=[{Command}] stdout=[{Stdout}] stderr=[{Stderr}] {Adapter.Line()}" + (Stdout == "EMPTY" && Stderr == "EMPTY" ? " detail=EXIT_ONLY" : "");
    /// <summary>
    /// Trailing ASCII and ideographic full stops are stripped first, so "Access is denied." returns
    /// the canonical "Access is denied". Known messages match case-insensitively, and code digits
    /// are lowercased; for example, "Error: 0X5A" gives code=0x5a.
    /// </summary>
    internal static string DescribeLine(string raw) {
        var value = raw.Trim().TrimEnd('.', '。').TrimEnd();
        if (value.Length == 0) return "EMPTY";
        var known = NetshEvidence.known.FirstOrDefault(m => value.Equals(m, StringComparison.OrdinalIgnoreCase));
        if (known is not null) return known;
        var match = codeLine.Match(value);
        return match.Success ? "code=" + match.Groups[1].Value.ToLowerInvariant() : "REDACTED";
    }
}
