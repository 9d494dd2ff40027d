/*
 * Rebuilds the route list from the catalogue. Nodes accepted by Matches are grouped, and each
 * group becomes an Expander whose open state comes from collapsedRouteGroups. Each node becomes a
 * row with a select button, a latency or availability line, a measure button and a favourite
 * toggle. The list is recreated from scratch on every call, so per-row state must live in window
 * fields such as latencies, selected and preferences.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Nortavia.Core;
using Media = System.Windows.Media;

namespace Nortavia.Windows;
public partial class MainWindow
{
    private void BuildRouteRows(StackPanel list, RouteAction? focused)
    {
        if (list.IsKeyboardFocusWithin && focused is null) focused = FocusedRouteControl();
        FrameworkElement? restore = null;
        // Tags a row control with its route action, and remembers the control matching the focused
        // action so focus returns to it after the rebuild.
        void Track(FrameworkElement control, string nodeId, string operation)
        {
            control.Tag = new RouteAction(nodeId, operation);
            if (control.Tag.Equals(focused)) restore = control;
        }
        // The list is cleared before the catalogue check, so with no catalogue it is left empty
        // and the placeholder caption below is not added.
        list.Children.Clear();
        if (catalogue is null) return;
        foreach (var group in Node.Groups(catalogue.Nodes.Where(Matches)))
        {
            var header = Row(new TextBlock { Text = group.First().GroupName, FontWeight = FontWeights.SemiBold, FontSize = 17 }, new TextBlock { Text = $"{group.Count()} 条", FontSize = 12, Foreground = Brush("Muted") }, 12);
            var rows = new StackPanel();
            var section = new Expander
            {
                Header = header,
                Content = rows,
                Margin = new Thickness(0, 12, 0, 0),
                IsExpanded = !collapsedRouteGroups.Contains(group.Key)
            };
            section.SetResourceReference(StyleProperty, "RouteGroup");
            AutomationProperties.SetName(section, $"{group.First().GroupName}，{group.Count()} 条");
            AutomationProperties.SetAutomationId(section, "route-group:" + group.Key);
            section.Expanded += GroupExpanded;
            section.Collapsed += GroupExpanded;
            list.Children.Add(section);
            foreach (var node in group)
            {
                var name = new StackPanel(); name.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "PrimaryText");
                name.Children.Add(new TextBlock { Text = node.Name, FontSize = 14, FontWeight = FontWeights.SemiBold });
                // Every protocol other than exactly "vless" is labelled Hysteria 2.
                var protocol = new TextBlock { Text = node.Protocol == "vless" ? "VLESS · TCP" : "Hysteria 2 · UDP", FontSize = 11, Foreground = Brush("Muted") };
                // A Notice node shows the unavailable text even when a latency is stored;
                // otherwise the value is shown with no decimals, e.g. 123.6 becomes "124 ms".
                var speed = new TextBlock { Text = node.Notice ? "当前账户暂不可用" : latencies.TryGetValue(node.Id, out var measured) ? $"{measured:F0} ms" : "未测速", FontSize = 11, Foreground = Brush("Muted"), Margin = new Thickness(6, 0, 0, 0) };
                // Colour uses the rounded latency: up to 500 is green, up to 1000 is amber, and
                // anything above is red. Math.Round rounds halves to even, so 500.5 gives 500 and
                // stays green, while 1000.6 gives 1001 and turns red.
                if (latencies.TryGetValue(node.Id, out var value)) speed.Foreground = new Media.SolidColorBrush(Math.Round(value) <= 500 ? Media.Color.FromRgb(52, 199, 89) : Math.Round(value) <= 1000 ? Media.Color.FromRgb(173, 115, 5) : Media.Color.FromRgb(255, 59, 48));
                var detail = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
                detail.Children.Add(protocol);
                detail.Children.Add(speed);
                name.Children.Add(detail);
                var shortcut = Row(Icon(node.Id == selected?.Id ? "selected" : "circle", 20, "PrimaryText"), name, 10);
                shortcut.ColumnDefinitions[0].Width = GridLength.Auto;
                shortcut.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                var row = Plain(shortcut, async () => { await ChooseRoute(node); }); Track(row, node.Id, "select");
                row.MinHeight = 48;
                // Selecting needs a node without Notice and a null result from
                // TransportFactory.Unsupported; measuring only checks Notice.
                row.IsEnabled = !node.Notice && TransportFactory.Unsupported(node) is null;
                var actions = new StackPanel { Orientation = Orientation.Horizontal };
                var measure = Plain(Icon("speed", 20, "Accent"), async () => await MeasureNode(node)); Track(measure, node.Id, "measure");
                AutomationProperties.SetName(measure, "测速 " + node.Name);
                measure.Width = 44; measure.IsEnabled = !node.Notice;
                actions.Children.Add(measure);
                var favorite = preferences.Favorites.Contains(node.Id);
                // IsChecked is set before the handlers are attached, so building the row fires no
                // favourite change.
                var star = new ToggleButton { IsChecked = favorite, Content = Icon(favorite ? "starfill" : "star", 20, "Amber") };
                star.SetResourceReference(StyleProperty, "FavoriteToggle");
                Track(star, node.Id, "favorite");
                AutomationProperties.SetName(star, (favorite ? "取消收藏 " : "收藏 ") + node.Name);
                // Both handlers share one body and branch on the routed event. Checking appends
                // the id and drops duplicates, while unchecking removes every copy; the change is
                // saved before Sync runs.
                star.Checked += async (_, args) => { preferences.Favorites = args.RoutedEvent == ToggleButton.CheckedEvent ? preferences.Favorites.Append(node.Id).ToHashSet() : preferences.Favorites.Where(id => id != node.Id).ToHashSet(); Save(); await Sync(); };
                star.Unchecked += async (_, args) => { preferences.Favorites = args.RoutedEvent == ToggleButton.CheckedEvent ? preferences.Favorites.Append(node.Id).ToHashSet() : preferences.Favorites.Where(id => id != node.Id).ToHashSet(); Save(); await Sync(); };
                actions.Children.Add(star);
                rows.Children.Add(new Border { Child = Row(row, actions, 6), Background = Brush("Surface"), CornerRadius = new CornerRadius(18), Padding = new Thickness(12, 10, 12, 10), Margin = new Thickness(0, 0, 0, 12) });
            }
        }
        if (restore is not null) { list.UpdateLayout(); restore.Focus(); }
        // Shown when Matches rejected every node or the catalogue has none.
        if (list.Children.Count == 0) list.Children.Add(Caption("暂无线路\n尝试调整搜索，或同步账户线路。"));
    }
}
