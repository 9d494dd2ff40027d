/*
 * Two confirmation cards: an update prompt with cancel on the left and accept on the right, and a
 * one-button status notice.
 */
using System.Windows.Controls;

namespace Nortavia.Windows;

public sealed class UpdateDialog : CardOverlay {
/// <summary>
/// Fills fixed texts around the version and delegates to the general constructor.
/// </summary>
public UpdateDialog(string version) : this($"发现新版本 {version}", "建议更新以获得最新改进。稍后再说，24 小时内不再自动提醒。", "立即更新", "稍后再说") {}
internal UpdateDialog(string title, string detail, string accept, string cancel) : base(title) {
Heading(title, detail);
var columns = new Grid {
ColumnDefinitions = { new ColumnDefinition(), new ColumnDefinition() }
};
var no = Action(cancel, false, () => DialogResult = false);
no.Margin = new System.Windows.Thickness(0, 0, 6, 0);
no.IsCancel = true;
var yes = Action(accept, true, () => DialogResult = true);
yes.Margin = new System.Windows.Thickness(6, 0, 0, 0);
yes.IsDefault = true;
Grid.SetColumn(yes, 1);
columns.Children.Add(no);
columns.Children.Add(yes);
Body.Children.Add(columns);
}
}

internal sealed class StatusDialog : CardOverlay {
public StatusDialog(string title, string detail) : base(title) {
Heading(title, detail);
var close = Action("返回客户端", true, () => DialogResult = true);
close.IsDefault = true;
// As both default and cancel, the single button answers Enter and Escape alike, always with true.
close.IsCancel = true;
Body.Children.Add(close);
}
}
