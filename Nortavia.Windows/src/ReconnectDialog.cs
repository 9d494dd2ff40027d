/*
 * Lists the three reconnect modes as full-width option buttons, marking the mode passed in with a
 * check and tint. Picking one sets Selected and DialogResult true; cancel returns false and leaves
 * Selected at its initial value.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Nortavia.Core;

namespace Nortavia.Windows;

public sealed class ReconnectDialog : CardOverlay {
public ReconnectMode Selected { get; private set; }
private readonly StackPanel options = new();
private readonly ScrollViewer choices;

public ReconnectDialog(ReconnectMode selected) : base("自动重连规则") {
Selected = selected;
Heading("自动重连规则", "默认自动选择同一分组。");
choices = new ScrollViewer {
Content = options,
VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
};
Body.Children.Add(choices);

// Options appear in this fixed order whichever mode is selected.
foreach (var mode in new[] { ReconnectMode.Off, ReconnectMode.SameGroup, ReconnectMode.LowestLatency }) {
var title = RecoveryPolicy.Title(mode);
var detail = RecoveryPolicy.Detail(mode);
var texts = new StackPanel();
texts.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold });
var detailText = new TextBlock {
Text = detail, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 0), FontSize = 12, FontWeight = FontWeights.Normal
};
// Resource references instead of fixed brushes let colours follow resource changes while the
// dialog is open.
detailText.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
texts.Children.Add(detailText);
var layout = new Grid {
ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition { Width = GridLength.Auto } }
};
layout.Children.Add(texts);
var marker = new Border {
Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
BorderThickness = new Thickness(mode == selected ? 0 : 1), Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
};
marker.SetResourceReference(Border.BorderBrushProperty, "Line");
if (mode == selected) {
marker.SetResourceReference(Border.BackgroundProperty, "Accent");
marker.Child = new Path {
Data = Geometry.Parse("M2 7 L6 11 L13 2"), Stroke = Color("Surface"), StrokeThickness = 2,
Stretch = Stretch.Uniform, Margin = new Thickness(5)
};
}
Grid.SetColumn(marker, 1);
layout.Children.Add(marker);
var option = Action(title, false, () => {
Selected = mode;
DialogResult = true;
});
option.Content = layout;
option.HorizontalContentAlignment = HorizontalAlignment.Stretch;
option.Padding = new Thickness(14);
option.Margin = new Thickness(0, 0, 0, 10);
option.Background = mode == selected ? Color("AccentTint") : Color("Paper");
// The current mode is the default button, so Enter keeps it.
option.IsDefault = mode == selected;
AutomationProperties.SetName(option, title);
options.Children.Add(option);
}
var cancel = Action("取消", false, () => DialogResult = false);
cancel.IsCancel = true;
cancel.Margin = new Thickness(0, 6, 0, 0);
Body.Children.Add(cancel);
}

protected override void OnSourceInitialized(EventArgs e) {
base.OnSourceInitialized(e);
// Caps the option list at the window height less 250, never below 80: a 600-unit window gives 350,
// a 300-unit window gives 80, and the viewer scrolls past that.
choices.MaxHeight = Math.Max(80, Height - 250);
}
}
