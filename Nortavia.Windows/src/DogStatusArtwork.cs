/*
 * Renders the dog mascot for each connection phase as frozen WPF vector drawings, rasterizes one
 * at a requested size, encodes it as PNG, and packs several PNG sizes into one Windows icon. Build
 * layers a shared head under each phase's eyes, brows and mouth, Render scales that drawing into a
 * square bitmap, and CreateIcon reaches Render through Png for every size.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Nortavia.Core;

namespace Nortavia.Windows;

/// <summary>Native vector renderer for the tray mascots.</summary>
internal static class DogStatusArtwork {
internal const string SourceSHA256 = "f3b1a2eb8fb83c6ed1a2295ed59df56b93a6ade011a3978ead278e55a8b71e35";

/// <summary>
/// Converting to a PathGeometry gives a geometry whose fill rule can be set; Nonzero fills
/// overlapping subpaths solid, and freezing makes the shared result immutable.
/// </summary>
private static Geometry Parse(string value) {
var result = PathGeometry.CreateFromGeometry(Geometry.Parse(value));
result.FillRule = FillRule.Nonzero;
result.Freeze();
return result;
}

private static Pen Stroke(Brush brush, double width) => new(brush, width) {
StartLineCap = PenLineCap.Round,
EndLineCap = PenLineCap.Round,
LineJoin = PenLineJoin.Round
};

private static readonly Geometry Head = Parse(
"M31 26 Q20 22 17 38 L9 62 Q6 77 20 78 L31 62 Z " +
"M77 26 Q88 22 91 38 L99 62 Q102 77 88 78 L77 62 Z " +
"M40 26 H68 Q84 26 84 46 V67 Q84 88 62 88 H46 Q24 88 24 67 V46 Q24 26 40 26 Z");
private static readonly Brush HeadColor = new SolidColorBrush(Color.FromRgb(26, 59, 51));
private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(242, 168, 56));

/// <summary>
/// Children paint in the order added, so the head must come first and the features land on top;
/// Geometry.Empty stands in for any part a phase lacks.
/// </summary>
private static DrawingGroup Build(Geometry eyesFill, Geometry eyesStroke, Geometry brows,
Geometry mouthFill, Geometry mouthStroke) {
var group = new DrawingGroup();
group.Children.Add(new GeometryDrawing(HeadColor, Stroke(Amber, 4), Head));
group.Children.Add(new GeometryDrawing(Brushes.White, null, eyesFill));
group.Children.Add(new GeometryDrawing(null, Stroke(Brushes.White, 6), eyesStroke));
group.Children.Add(new GeometryDrawing(null, Stroke(Brushes.White, 5), brows));
group.Children.Add(new GeometryDrawing(Amber, null, mouthFill));
group.Children.Add(new GeometryDrawing(null, Stroke(Amber, 7), mouthStroke));
group.Freeze();
return group;
}

/// <summary>
/// Built once when the class is first used; Render falls back to the Disconnected drawing for any phase
/// missing here.
/// </summary>
private static readonly Dictionary<ConnectionPhase, DrawingGroup> Drawings = new() {
[ConnectionPhase.Disconnected] = Build(Geometry.Empty,
Parse("M35 49 H47 M61 49 H73"), Geometry.Empty, Geometry.Empty, Parse("M47 70 H61")),
[ConnectionPhase.Preparing] = Build(Parse(
"M45.5 49 C45.5 51.485 43.485 53.5 41 53.5 C38.515 53.5 36.5 51.485 36.5 49 C36.5 46.515 38.515 44.5 41 44.5 C43.485 44.5 45.5 46.515 45.5 49 Z " +
"M71.5 49 C71.5 51.485 69.485 53.5 67 53.5 C64.515 53.5 62.5 51.485 62.5 49 C62.5 46.515 64.515 44.5 67 44.5 C69.485 44.5 71.5 46.515 71.5 49 Z"),
Geometry.Empty,
Parse("M35 39 Q41 34 47 39 M61 39 Q67 34 73 39"),
Geometry.Empty, Parse("M50 70 H58")),
[ConnectionPhase.Connecting] = Build(Parse(
"M71.5 49 C71.5 51.485 69.485 53.5 67 53.5 C64.515 53.5 62.5 51.485 62.5 49 C62.5 46.515 64.515 44.5 67 44.5 C69.485 44.5 71.5 46.515 71.5 49 Z"),
Parse("M35 48 Q41 56 47 48"), Geometry.Empty, Geometry.Empty, Parse("M45 69 Q54 79 64 67")),
[ConnectionPhase.Connected] = Build(Geometry.Empty,
Parse("M35 50 Q41 40 47 50 M61 50 Q67 40 73 50"),
Geometry.Empty, Geometry.Empty, Parse("M42 66 Q54 85 66 66")),
[ConnectionPhase.Reconnecting] = Build(Parse(
"M45.5 49 C45.5 51.485 43.485 53.5 41 53.5 C38.515 53.5 36.5 51.485 36.5 49 C36.5 46.515 38.515 44.5 41 44.5 C43.485 44.5 45.5 46.515 45.5 49 Z " +
"M71.5 49 C71.5 51.485 69.485 53.5 67 53.5 C64.515 53.5 62.5 51.485 62.5 49 C62.5 46.515 64.515 44.5 67 44.5 C69.485 44.5 71.5 46.515 71.5 49 Z"),
Geometry.Empty, Parse("M34 38 L47 42 M61 42 L74 37"),
Geometry.Empty, Parse("M43 73 Q48 65 54 73 Q60 81 65 73")),
[ConnectionPhase.Failed] = Build(Geometry.Empty,
Parse("M35 47 Q41 56 47 47 M61 47 Q67 56 73 47"), Geometry.Empty,
Parse("M58.5 72 C58.5 74.485 56.485 76.5 54 76.5 C51.515 76.5 49.5 74.485 49.5 72 C49.5 69.515 51.515 67.5 54 67.5 C56.485 67.5 58.5 69.515 58.5 72 Z"),
Geometry.Empty)
};

internal static BitmapSource Render(ConnectionPhase phase, int pixels) {
if (pixels is < 12 or > 128) throw new ArgumentOutOfRangeException(nameof(pixels));
var drawing = Drawings.GetValueOrDefault(phase, Drawings[ConnectionPhase.Disconnected]);
var visual = new DrawingVisual();
using (var context = visual.RenderOpen()) {
// The artwork box is 98 units wide from x=5 and 72 tall from y=20; scaling 98 units to pixels-1
// leaves half a pixel per side, and the offsets center the box. For 16 pixels the scale is 15/98 ≈
// 0.153, the x offset (16-15)/2-5·0.153 ≈ -0.27, and the y offset (16-11.02)/2-20·0.153 ≈ -0.57.
double scale = (pixels - 1d) / 98d;
context.PushTransform(new MatrixTransform(scale, 0, 0, scale,
(pixels - 98d * scale) / 2d - 5d * scale,
(pixels - 72d * scale) / 2d - 20d * scale));
context.DrawDrawing(drawing);
context.Pop();
}
var bitmap = new RenderTargetBitmap(pixels, pixels, 96, 96, PixelFormats.Pbgra32);
bitmap.Render(visual);
bitmap.Freeze();
return bitmap;
}

internal static byte[] Png(ConnectionPhase phase, int pixels) {
var encoder = new PngBitmapEncoder();
encoder.Frames.Add(BitmapFrame.Create(Render(phase, pixels)));
using var stream = new MemoryStream();
encoder.Save(stream);
return stream.ToArray();
}

internal static System.Drawing.Icon CreateIcon(ConnectionPhase phase) {
int[] sizes = [16, 20, 24, 32, 40, 48];
var pngs = sizes.Select(size => Png(phase, size)).ToArray();
using var bytes = new MemoryStream();
// The writer leaves the stream open so it can be rewound and loaded after the writer flushes.
using (var writer = new BinaryWriter(bytes, System.Text.Encoding.UTF8, true)) {
writer.Write((ushort)0);
writer.Write((ushort)1);
writer.Write((ushort)sizes.Length);
// Image data starts after the 6-byte header and one 16-byte entry per image: with six sizes the
// first PNG begins at 6 + 96 = 102, and each later offset adds the previous PNG's length.
uint offset = 6u + 16u * (uint)sizes.Length;
for (int i = 0; i < sizes.Length; i++) {
// Entry fields: width, height, zero palette count, reserved byte, one plane, 32 bits per pixel,
// data size, data offset.
writer.Write((byte)sizes[i]);
writer.Write((byte)sizes[i]);
writer.Write((byte)0);
writer.Write((byte)0);
writer.Write((ushort)1);
writer.Write((ushort)32);
writer.Write((uint)pngs[i].Length);
writer.Write(offset);
offset += (uint)pngs[i].Length;
}
foreach (var png in pngs) writer.Write(png);
}
bytes.Position = 0;
using var loaded = new System.Drawing.Icon(bytes);
return (System.Drawing.Icon)loaded.Clone();
}
}
