/*
 * Converts a byte count into a GiB figure scaled by 2.5 with up to two decimals and rebuilds a
 * plan name to end with that figure and a fixed label.
 */
using System.Globalization;using System.Numerics;using System.Text.RegularExpressions;
namespace Nortavia.Core;

public static class PackageAllowance{
public const string Category="套餐额度 · 以经济线路等值为准";
public const string Note="所示为经济节点等值额度。";
/// <summary>
/// 1073741824 bytes gives 250 hundredths, split as 2 and 50, trimmed to "2.5 GiB"; a positive count
/// under one hundredth returns a fixed message.
/// </summary>
public static string Amount(string bytes){BigInteger count=UsageSnapshot.Counter(bytes),hundredths=count*250/(BigInteger.One<<30);if(count>0&&hundredths==0)return "不足 0.01 GiB";BigInteger fraction;string integral=BigInteger.DivRem(hundredths,100,out fraction).ToString(CultureInfo.InvariantCulture);string cents=((int)fraction).ToString("D2",CultureInfo.InvariantCulture).TrimEnd('0');return integral+(cents.Length==0?"":"."+cents)+" GiB";}
public static string Name(string name,string totalBytes)=>Regex.Replace(name,@"\s*[\d,.]+\s*(?:标准\s*)?GiB\s*$","",RegexOptions.IgnoreCase).Trim()+" "+Amount(totalBytes)+"（经济节点折算）";
}
