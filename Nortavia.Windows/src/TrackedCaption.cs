/*
 * Draws text as separate bold size-12 glyphs with 3 extra units after each letter; measure and
 * render use the same advance so layout matches drawing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Nortavia.Windows;

/// <summary>Bold caption drawn letter by letter with extra tracking.</summary>
internal sealed class TrackedCaption : System.Windows.Controls.Control {
private readonly string text;

public TrackedCaption(string text) {
this.text = text;
}

protected override System.Windows.Size MeasureOverride(System.Windows.Size available) {
double width = 0;
foreach (char letter in text) width += Letter(letter).WidthIncludingTrailingWhitespace + 3;
// The last gap is dropped: "AB" measures width(A)+3+width(B), empty text gives max(0,-3)=0; height
// is fixed at 16.
return new System.Windows.Size(Math.Max(0, width - 3), 16);
}

private FormattedText Letter(char letter) => new(letter.ToString(), CultureInfo.CurrentUICulture,
System.Windows.FlowDirection.LeftToRight,
new Typeface(FontFamily, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
12, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);

protected override void OnRender(DrawingContext dc) {
double x = 0;
foreach (char letter in text) {
var formatted = Letter(letter);
dc.DrawText(formatted, new System.Windows.Point(x, 0));
x += formatted.WidthIncludingTrailingWhitespace + 3;
}
}
}
