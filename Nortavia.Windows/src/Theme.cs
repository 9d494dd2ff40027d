/*
 * The application's theme, built in code: one brush per colour key in a light and a dark shade,
 * a flat look for buttons, and the named styles the window applies through resource references.
 * Apply replaces the brushes in place, so every element and style that reads them through a
 * resource reference follows a change between light and dark; the styles are added only once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Nortavia.Windows;

internal static class Theme
{
    /// <summary>
    /// Colour keys with their light and dark shades as 0xRRGGBB. Ink stays dark enough in both
    /// shades to carry white text, and White is white in both.
    /// </summary>
    private static readonly (string Key, int Light, int Dark)[] Palette =
    [
        ("Accent", 0x1F5C4D, 0x7CC7AE),
        ("AccentTint", 0xE2EFE9, 0x21362F),
        ("Amber", 0xE0A526, 0xF0B848),
        ("Ink", 0x1A3B33, 0x2C6656),
        ("Line", 0xE2DED5, 0x3A403C),
        ("Muted", 0x6F6A60, 0xA7A399),
        ("Paper", 0xF5F2EB, 0x161A18),
        ("PrimaryText", 0x1E2320, 0xECEAE4),
        ("ProgressTrack", 0xE9E4D8, 0x383A36),
        ("Sand", 0x9C6F34, 0xD9B47C),
        ("Surface", 0xFFFFFF, 0x232826),
        ("White", 0xFFFFFF, 0xFFFFFF),
        ("CheckSuccess", 0x2E8B57, 0x5CC98A),
        ("CheckFailure", 0xC0392B, 0xFF6B5E),
        ("CheckAttention", 0xB7791F, 0xF0B44C),
        ("CheckNeutral", 0x868B88, 0x9AA09C),
    ];

    internal static void Apply(ResourceDictionary resources, bool dark)
    {
        foreach (var (key, light, shade) in Palette)
        {
            int rgb = dark ? shade : light;
            var brush = new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
            brush.Freeze();
            resources[key] = brush;
        }
        if (!resources.Contains(typeof(Button))) AddStyles(resources);
    }

    private static void AddStyles(ResourceDictionary resources)
    {
        // Every plain button is flat: its own background, no chrome, and dimmed when disabled.
        var button = new Style(typeof(Button));
        button.Setters.Add(new Setter(Control.TemplateProperty, Flat(14)));
        button.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Paper")));
        button.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("PrimaryText")));
        button.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        button.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 8, 12, 8)));
        button.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
        button.Setters.Add(new Setter(Control.VerticalContentAlignmentProperty, VerticalAlignment.Center));
        button.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        resources[typeof(Button)] = button;

        resources["Segment"] = Derived(button, 16, new Setter(Control.BorderThicknessProperty, new Thickness(1)),
            new Setter(Control.BorderBrushProperty, new DynamicResourceExtension("Line")),
            new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Surface")));
        resources["GuardModeSegment"] = Derived(button, 12);
        resources["GuardConnection"] = Derived(button, 22, new Setter(FrameworkElement.MinHeightProperty, 64d),
            new Setter(Control.ForegroundProperty, new DynamicResourceExtension("White")));
        resources["RouteTool"] = Derived(button, 12, new Setter(FrameworkElement.MinHeightProperty, 36d),
            new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Surface")));

        // Typed text takes the theme's text colour on the theme's surface; a box that sets its own
        // fill keeps it.
        var textBox = new Style(typeof(TextBox));
        textBox.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("PrimaryText")));
        textBox.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("Surface")));
        resources[typeof(TextBox)] = textBox;

        var favorite = new Style(typeof(ToggleButton));
        favorite.Setters.Add(new Setter(Control.TemplateProperty, Flat(12)));
        favorite.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Transparent));
        favorite.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
        favorite.Setters.Add(new Setter(FrameworkElement.WidthProperty, 44d));
        favorite.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        resources["FavoriteToggle"] = favorite;

        var toggle = new Style(typeof(ToggleButton));
        toggle.Setters.Add(new Setter(Control.TemplateProperty, Switch()));
        toggle.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        resources["TunSwitch"] = toggle;

        var group = new Style(typeof(Expander));
        group.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("PrimaryText")));
        group.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0, 8, 0, 0)));
        resources["RouteGroup"] = group;

        var progress = new Style(typeof(ProgressBar));
        progress.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        progress.Setters.Add(new Setter(ProgressBar.MinimumProperty, 0d));
        resources["UpdateProgress"] = progress;
    }

    private static Style Derived(Style basis, double radius, params Setter[] setters)
    {
        var style = new Style(typeof(Button), basis);
        style.Setters.Add(new Setter(Control.TemplateProperty, Flat(radius)));
        foreach (var setter in setters) style.Setters.Add(setter);
        return style;
    }

    /// <summary>
    /// A rounded border carrying the control's background, border and padding around its content;
    /// hover and press lower the opacity a little, and a disabled control is dimmed.
    /// </summary>
    private static ControlTemplate Flat(double radius)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        content.SetValue(FrameworkElement.VerticalAlignmentProperty, new TemplateBindingExtension(Control.VerticalContentAlignmentProperty));
        content.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        border.AppendChild(content);
        var template = new ControlTemplate(typeof(ButtonBase)) { VisualTree = border };
        template.Triggers.Add(Opacity(UIElement.IsMouseOverProperty, true, .88));
        template.Triggers.Add(Opacity(ButtonBase.IsPressedProperty, true, .7));
        template.Triggers.Add(Opacity(UIElement.IsEnabledProperty, false, .45));
        return template;
    }

    /// <summary>
    /// A 46 by 26 rounded track with a white knob that sits left when off and right, on the accent
    /// colour, when on.
    /// </summary>
    private static ControlTemplate Switch()
    {
        var track = new FrameworkElementFactory(typeof(Border), "Track");
        track.SetValue(FrameworkElement.WidthProperty, 46d);
        track.SetValue(FrameworkElement.HeightProperty, 26d);
        track.SetValue(Border.CornerRadiusProperty, new CornerRadius(13));
        track.SetResourceReference(Border.BackgroundProperty, "Line");
        var knob = new FrameworkElementFactory(typeof(Ellipse), "Knob");
        knob.SetValue(FrameworkElement.WidthProperty, 20d);
        knob.SetValue(FrameworkElement.HeightProperty, 20d);
        knob.SetValue(FrameworkElement.MarginProperty, new Thickness(3));
        knob.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        knob.SetResourceReference(Shape.FillProperty, "White");
        track.AppendChild(knob);
        var template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = track };
        var on = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
        on.Setters.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Accent"), "Track"));
        on.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right, "Knob"));
        template.Triggers.Add(on);
        template.Triggers.Add(Opacity(UIElement.IsEnabledProperty, false, .45));
        return template;
    }

    private static Trigger Opacity(DependencyProperty property, bool value, double opacity)
    {
        var trigger = new Trigger { Property = property, Value = value };
        trigger.Setters.Add(new Setter(UIElement.OpacityProperty, opacity));
        return trigger;
    }
}
