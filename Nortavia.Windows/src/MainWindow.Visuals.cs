/*
 * Builds the visual pieces of the main window in code and rebuilds the bottom tab bar. Icon turns
 * an icon name into a scalable shape whose colours follow theme resource keys, and DogMark shows
 * the brand image. Header, Row, Label, Divider and Plain are small builders that page code
 * combines into rows. PageColumns reorganises children already added to Page into one or two
 * columns. UpdateNavigation reads the shared tab field and restyles every tab button, so it must
 * run again whenever tab changes.
 */
using Nortavia.Core;
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.Windows.Shapes.Path;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a Viewbox or Grid sized size by size; color is a resource key, not a colour value,
    /// and SetResourceReference lets a theme switch recolour icons already on screen. Names handled
    /// by the early branches never reach the string switch below, and an unknown name falls through
    /// to its default circle.
    /// </summary>
    static FrameworkElement Icon(string name, double size = 22, string color = "Accent")
    {
        // These four icons are drawn as several separate paths on a 24 by 24 canvas, and the
        // Viewbox then scales that canvas to size.
        if (name is "usage" or "personfill" or "route" or "sliders")
        {
            Canvas canvas = new() { Width = 24, Height = 24 };
            // A filled part only gets Fill and an outline part only gets Stroke, so filled parts
            // are drawn with no outline.
            void Draw(Geometry geometry, bool filled)
            {
                Path p = new() { Data = geometry, StrokeThickness = 1.7, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
                p.SetResourceReference(filled ? Shape.FillProperty : Shape.StrokeProperty, color);
                canvas.Children.Add(p);
            }
            if (name == "usage")
            {
                // Three rounded bars standing on the same baseline at y 20, with heights 8, 14 and
                // 18, so they rise from left to right above the base line drawn next.
                foreach (Rect bar in new[] { new Rect(4, 12, 4, 8), new Rect(10, 6, 4, 14), new Rect(16, 2, 4, 18) })
                    Draw(new RectangleGeometry(bar, 1, 1), true);
                Draw(Geometry.Parse("M2 23 L23 23"), false);
            }
            else if (name == "personfill")
            {
                // The head and shoulders are cut out of a filled disc, so the figure shows as a
                // gap in the colour rather than as a separate shape.
                EllipseGeometry circle = new(new Point(12, 12), 11, 11);
                GeometryGroup body = new(); body.Children.Add(new EllipseGeometry(new Point(12, 8), 3.4, 3.8));
                body.Children.Add(Geometry.Parse("M4 20 C4 12 20 12 20 20 C16 23 8 23 4 20 Z"));
                Draw(Geometry.Combine(circle, body, GeometryCombineMode.Exclude, null), true);
            }
            else if (name == "route")
            {
                Draw(Geometry.Parse("M5 6 C5 15 19 9 19 18"), false);
                Draw(new EllipseGeometry(new Point(5, 4), 3, 3), true);
                Draw(new EllipseGeometry(new Point(19, 20), 3, 3), true);
            }
            else
            {
                // Each track is drawn as two segments with a gap, and the open knob circles below
                // sit in those gaps.
                Draw(Geometry.Parse("M2 5 L5 5 M11 5 L22 5 M2 12 L13 12 M19 12 L22 12 M2 19 L6 19 M12 19 L22 19"), false);
                foreach (Point knob in new[] { new Point(8, 5), new Point(16, 12), new Point(9, 19) })
                    Draw(new EllipseGeometry(knob, 2.5, 2.5), false);
            }
            return new Viewbox { Width = size, Height = size, Child = canvas };
        }
        // The fill comes from Brush, so unlike the line icons it does not use color; the white
        // arrow's margin grows with size, so at size 22 it is inset by 4.84 on each side.
        if (name == "location")
        {
            Grid g = new() { Width = size, Height = size };
            g.Children.Add(new Ellipse { Fill = Brush("Amber") });
            g.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M5 17 L12 2 L19 17 L12 13 Z"), Fill = Brushes.White, Stretch = Stretch.Uniform,
                Margin = new Thickness(size * 0.22)
            });
            return g;
        }
        // A filled disc with a check mark in the surface colour; the inset is 0.23 times size,
        // which is about 5.06 at size 22.
        if (name == "selected")
        {
            Grid g = new() { Width = size, Height = size };
            g.Children.Add(new Ellipse { Fill = Brush("PrimaryText") });
            g.Children.Add(new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse("M2 8 L6 12 L14 3"), Stroke = Brush("Surface"), StrokeThickness = 2, Stretch = Stretch.Uniform,
                Margin = new Thickness(size * 0.23)
            });
            return g;
        }
        if (name is "shieldhalf" or "checkered" or "checkshield")
        {
            Geometry shield = Geometry.Parse("M12 2 L21 5 L21 11 C21 17 17 21 12 23 C7 21 3 17 3 11 L3 5 Z");
            Canvas canvas = new() { Width = 24, Height = 24 };
            // The check line is first widened into a 2-unit-thick outline so it has area, then
            // subtracted from the filled shield, leaving the check as a cut-out.
            if (name == "checkshield")
            {
                var check = Geometry.Parse("M7 11 L11 15 L17 8")
                    .GetWidenedPathGeometry(new Pen(Brushes.Black, 2));
                var shape = new System.Windows.Shapes.Path { Data = Geometry.Combine(shield, check, GeometryCombineMode.Exclude, null) };
                shape.SetResourceReference(Shape.FillProperty, color);
                canvas.Children.Add(shape);
            }
            else
            {
                GeometryGroup halves = new();
                // Intersecting the shield with the left half gives a half-filled shield, while the
                // two opposite quarter squares give the checkered pattern; the outline ring is
                // then drawn over either one.
                if (name == "shieldhalf") halves.Children.Add(new RectangleGeometry(new Rect(0, 0, 12, 24)));
                else { halves.Children.Add(new RectangleGeometry(new Rect(0, 0, 12, 12))); halves.Children.Add(new RectangleGeometry(new Rect(12, 12, 12, 12))); }
                var left = new System.Windows.Shapes.Path { Data = Geometry.Combine(shield, halves, GeometryCombineMode.Intersect, null) };
                left.SetResourceReference(Shape.FillProperty, color);
                canvas.Children.Add(left);
                var ring = new System.Windows.Shapes.Path { Data = shield, StrokeThickness = 1.5 };
                ring.SetResourceReference(Shape.StrokeProperty, color);
                canvas.Children.Add(ring);
            }
            return new Viewbox { Width = size, Height = size, Child = canvas };
        }
        string data = name switch
        {
            "shield" => "M12 2 L21 5 L21 11 C21 17 17 21 12 23 C7 21 3 17 3 11 L3 5 Z M12 3 L12 22",
            "checkshield" => "M12 2 L21 5 L21 11 C21 17 17 21 12 23 C7 21 3 17 3 11 L3 5 Z M7 11 L11 15 L17 8",
            "route" => "M5 3 A2 2 0 1 0 5 7 A2 2 0 1 0 5 3 M19 17 A2 2 0 1 0 19 21 A2 2 0 1 0 19 17 M5 9 L5 12 C5 17 19 8 19 13 L19 15",
            "usage" => "M3 2 L3 21 L23 21 M7 17 L7 11 L10 11 L10 17 Z M13 17 L13 6 L16 6 L16 17 Z M19 17 L19 3 L22 3 L22 17 Z",
            "person" => "M12 1 A11 11 0 1 0 12 23 A11 11 0 1 0 12 1 M12 5 A3.5 3.5 0 1 0 12 12 A3.5 3.5 0 1 0 12 5 M4 19 C5 12 19 12 20 19",
            "location" => "M12 1 A11 11 0 1 0 12 23 A11 11 0 1 0 12 1 M7 17 L12 5 L17 17 L12 14 Z",
            "arrow" => "M3 12 L21 12 M15 6 L21 12 L15 18",
            "chevron" => "M9 5 L16 12 L9 19",
            "back" => "M15 5 L8 12 L15 19",
            "down" => "M5 9 L12 16 L19 9",
            "search" => "M10 2 A8 8 0 1 0 10 18 A8 8 0 1 0 10 2 M16 16 L23 23",
            "refresh" => "M20 9 A9 9 0 1 0 20 17 M20 2 L20 9 L13 9",
            "reconnect" => "M3 10 A9 9 0 0 1 20 7 M20 3 L20 8 L15 8 M21 14 A9 9 0 0 1 4 17 M4 21 L4 16 L9 16",
            "sliders" => "M2 5 L7 5 M11 5 L22 5 M9 2 L9 8 M2 12 L15 12 M19 12 L22 12 M17 9 L17 15 M2 19 L5 19 M9 19 L22 19 M7 16 L7 22",
            "starfill" or "star" => "M12 2 L15 8 L22 9 L17 14 L18 22 L12 18 L6 22 L7 14 L2 9 L9 8 Z",
            "speed" => "M4 20 A11 11 0 1 1 20 20 M12 4 L12 6 M5 8 L7 9 M19 8 L17 9 M7 20 L17 20 M12 16 L17 7 M12 14 A2 2 0 1 0 12 18 A2 2 0 1 0 12 14",
            "key" => "M12 1 A6 6 0 0 0 9 12 L9 22 L12 24 L15 21 L12 18 L15 15 L15 12 A6 6 0 0 0 12 1 Z M12 5 A1.3 1.3 0 1 0 12 7.6 A1.3 1.3 0 1 0 12 5",
            "envelope" => "M2 5 L22 5 L22 20 L2 20 Z M2 6 L12 13 L22 6",
            "lockrotation" => "M4 8 A9 9 0 1 1 3 17 M4 3 L4 8 L9 8 M9 12 L9 10 A3 3 0 0 1 15 10 L15 12 M8 12 L16 12 L16 19 L8 19 Z M12 15 L12 16",
            "bell" => "M4 17 L6 14 L6 8 C6 0 18 0 18 8 L18 14 L20 17 Z M9 21 C10 23 14 23 15 21",
            "diagnostics" => "M4 2 L4 9 C4 17 14 17 14 9 L14 2 M2 2 L6 2 M12 2 L16 2 M9 15 L9 17 C9 24 21 24 21 15 M21 10 A3 3 0 1 0 21 16 A3 3 0 1 0 21 10",
            "gear" => "M20.330 9.861 L22.913 10.621 L22.913 13.379 L20.330 14.139 L19.402 16.378 L20.692 18.742 L18.742 20.692 L16.378 19.402 L14.139 20.330 L13.379 22.913 L10.621 22.913 L9.861 20.330 L7.622 19.402 L5.258 20.692 L3.308 18.742 L4.598 16.378 L3.670 14.139 L1.087 13.379 L1.087 10.621 L3.670 9.861 L4.598 7.622 L3.308 5.258 L5.258 3.308 L7.622 4.598 L9.861 3.670 L10.621 1.087 L13.379 1.087 L14.139 3.670 L16.378 4.598 L18.742 3.308 L20.692 5.258 L19.402 7.622 Z M12 8 A4 4 0 1 0 12 16 A4 4 0 1 0 12 8",
            "hand" => "M7 12 L7 4 C7 1 10 1 10 4 L10 11 L10 2 C10 -1 13 -1 13 2 L13 11 L13 3 C13 0 16 0 16 3 L16 12 L16 6 C16 3 19 3 19 6 L19 16 C19 24 10 25 6 20 L2 14 C0 10 4 9 7 14",
            "info" => "M12 1 A11 11 0 1 0 12 23 A11 11 0 1 0 12 1 M12 7 L12 7.2 M10 11 L12 11 L12 18 M10 18 L14 18",
            "list" => "M2 3 L22 3 L22 21 L2 21 Z M5 7 L6 7 M9 7 L19 7 M5 12 L6 12 M9 12 L19 12 M5 17 L6 17 M9 17 L19 17",
            "check" => "M3 12 L9 18 L22 4",
            _ => "M12 2 A10 10 0 1 0 12 22 A10 10 0 1 0 12 2"
        };
        // All the other icons are one stroked path with round caps and joins on a 24 by 24 canvas.
        Path icon = new()
        {
            Data = Geometry.Parse(data), StrokeThickness = 1.65, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round, Stretch = Stretch.Uniform
        };
        icon.SetResourceReference(Shape.StrokeProperty, color);
        // starfill and star share the same outline; only starfill is also filled with the colour.
        if (name == "starfill") icon.SetResourceReference(Shape.FillProperty, color);
        return new Viewbox { Width = size, Height = size, Child = new Canvas { Width = 24, Height = 24, Children = { icon } } };
    }

    /// <summary>
    /// Shows the shared BrandArtwork image scaled uniformly into a square of the given size.
    /// </summary>
    static FrameworkElement DogMark(double size) => new Image
    {
        Source = BrandArtwork.Value,
        Width = size,
        Height = size,
        Stretch = Stretch.Uniform
    };

    /// <summary>
    /// Moves Page children from index first to the end into two stacks: those before split go left,
    /// the rest go right. With first 1, split 3 and six children, children 1 and 2 go left and 3,
    /// 4, 5 go right; child 0 stays above. A split at or before first, or at or past the child
    /// count, would leave one stack empty, so the method then returns and changes nothing.
    /// </summary>
    void PageColumns(int first, int split)
    {
        if (split <= first || split >= Page.Children.Count) return;
        StackPanel left = new(), right = new();
        int index = first;
        // Always takes the child at index first, because each removal shifts the next child down
        // into that slot; index only counts how many have been moved.
        while (Page.Children.Count > first)
        {
            UIElement child = Page.Children[first];
            Page.Children.RemoveAt(first);
            (index++ < split ? left : right).Children.Add(child);
        }
        Grid layout = new();
        layout.ColumnDefinitions.Add(new());
        layout.ColumnDefinitions.Add(new());
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.Children.Add(left);
        layout.Children.Add(right);
        // At 820 or wider the right stack sits in a second star column beside the left one;
        // narrower, column 1 is given zero width and the right stack moves under the left one in
        // row 1.
        void update(double width)
        {
            bool two = width >= 820d;
            layout.ColumnDefinitions[1].Width = two ? new(1, GridUnitType.Star) : new(0);
            right.Margin = two ? new(18, 0, 0, 0) : new(0, 16, 0, 0);
            Grid.SetColumn(right, two ? 1 : 0);
            Grid.SetRow(right, two ? 0 : 1);
        }
        layout.SizeChanged += (_, e) => update(e.NewSize.Width);
        // The first layout uses Page's current width, and every later change follows the new
        // grid's own width through SizeChanged.
        update(Page.ActualWidth);
        Page.Children.Add(layout);
    }

    /// <summary>
    /// Builds an eyebrow caption, a 34-point title and an optional subtitle. Four fixed eyebrow
    /// texts select the lighter serif, accent-coloured title; two of them return a Row with a
    /// woodcut on the right instead of the stacked panel, so their subtitle is never shown.
    /// </summary>
    FrameworkElement Header(string eyebrow, string title, string subtitle = "")
    {
        StackPanel panel = new() { Margin = new Thickness(0, 14, 0, 14) };
        TrackedCaption label = new(eyebrow);
        label.SetResourceReference(Control.ForegroundProperty, "Muted");
        panel.Children.Add(label);
        bool serif = eyebrow is "YOUR DAILY COMPANION" or "FIND YOUR WAY" or "EVERY BYTE COUNTS" or "YOUR OWN SPACE";
        TextBlock heading = new() { Text = title, FontSize = 34, FontWeight = serif ? FontWeights.Normal : FontWeights.Bold, Margin = new Thickness(0, 8, 0, 0) };
        if (serif)
        {
            heading.FontFamily = new FontFamily("SimSun");
            heading.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        }
        panel.Children.Add(heading);
        if (eyebrow is "FIND YOUR WAY" or "EVERY BYTE COUNTS")
            return Row(panel, Woodcut(54));
        // An empty subtitle adds no third line.
        if (subtitle.Length > 0)
        {
            TextBlock body = Caption(subtitle);
            body.FontSize = 15;
            body.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(body);
        }
        return panel;
    }

    Image Woodcut(double height)
    {
        // While preview is on, the shade comes from preferences.Dark rather than from SystemDark.
        string variant = (preview ? preferences.Dark : SystemDark()) ? "dark" : "light";
        // The width is 1.1 times the height, so the header's woodcut at 54 is 59.4 wide;
        // IsHitTestVisible false lets clicks pass through the faint image.
        return new Image
        {
            Source = new BitmapImage(new Uri($"pack://application:,,,/resources/woodcut-{variant}.png")),
            Width = height * 1.1,
            Height = height,
            Opacity = 0.76,
            IsHitTestVisible = false,
            Stretch = Stretch.Uniform
        };
    }

    /// <summary>
    /// The leading element takes all spare width and the trailing one only what it needs. It
    /// changes the margins and alignment of the elements passed in, and the spacing is added on top
    /// of any right margin they already have, so using the same element twice adds it twice.
    /// </summary>
    static Grid Row(FrameworkElement leading, FrameworkElement trailing, double spacing = 12)
    {
        Grid row = new();
        row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        leading.Margin = new Thickness(leading.Margin.Left, leading.Margin.Top, leading.Margin.Right + spacing, leading.Margin.Bottom);
        leading.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(leading);
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 1);
        row.Children.Add(trailing);
        return row;
    }

    /// <summary>
    /// The icon always stays at 21 whatever size the text has, and both icon and text use the same
    /// colour key.
    /// </summary>
    static StackPanel Label(string icon, string title, double size = 17, string color = "Accent")
    {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        row.Children.Add(Icon(icon, 21, color));
        TextBlock text = new() { Text = title, FontSize = size, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        text.SetResourceReference(TextBlock.ForegroundProperty, color);
        row.Children.Add(text);
        return row;
    }

    /// <summary>
    /// A half-unit line with equal space above and below, coloured from the Line resource.
    /// </summary>
    static Border Divider(double vertical = 22)
    {
        Border line = new() { Height = .5, Margin = new Thickness(0, vertical, 0, vertical) };
        line.SetResourceReference(Border.BackgroundProperty, "Line");
        return line;
    }

    /// <summary>
    /// Starts from the shared Button builder so the action wiring stays the same, then removes the
    /// button's look: given content, no padding unless one is passed, transparent background and
    /// stretched content.
    /// </summary>
    Button Plain(FrameworkElement content, Func<Task> action, Thickness? padding = null)
    {
        Button button = Button("", action, primary: false);
        button.Content = content;
        button.Padding = padding ?? new Thickness(0);
        button.Background = Brushes.Transparent;
        button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        button.Margin = new Thickness(0);
        return button;
    }

    /// <summary>
    /// Does nothing unless Navigation holds a UniformGrid. Every child must be a Button whose Tag
    /// is a string index from 0 to 3, since it is parsed and used to index both arrays. Each call
    /// rebuilds every button's content, so the selected tab's accent colour, tint background and
    /// filled profile icon follow the current tab value.
    /// </summary>
    void UpdateNavigation()
    {
        if (Navigation.Child is not UniformGrid grid) return;
        string[] titles = ["连接", "线路", "用量", "我的"];
        string[] icons = ["shieldhalf", "route", "usage", "person"];
        foreach (Button button in grid.Children)
        {
            int index = int.Parse((string)button.Tag);
            StackPanel content = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // Only the profile tab at index 3 changes its shape when selected, to the filled
            // figure; the others change only their colour.
            content.Children.Add(Icon(index == 3 && index == tab ? "personfill" : icons[index], 18, index == tab ? "Accent" : "PrimaryText"));
            TextBlock text = new() { Text = titles[index], FontSize = 13, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, index == tab ? "Accent" : "Muted");
            content.Children.Add(text);
            button.Content = content;
            if (index == tab) button.SetResourceReference(Control.BackgroundProperty, "AccentTint");
            else button.Background = Brushes.Transparent;
            // The tab title is given as the automation name, so assistive tools read the title
            // rather than the icon and text content.
            AutomationProperties.SetName(button, titles[index]);
        }
    }
}
