/*
 * Builds the connection-mode settings: independent TUN and system-proxy switches whose state and
 * labels follow guardCapture and the connection phase, followed by the reconnect option. Toggling
 * a switch starts GuardCapture without awaiting it. ChooseReconnect persists the chosen
 * mode before telling the broker. Two helpers end a guard and pick a verified replacement node.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// True in the four phases in which a tunnel is being prepared, starting, running or being
    /// restored.
    /// </summary>
    private bool TunnelRequested => phase is ConnectionPhase.Preparing or ConnectionPhase.Connecting or ConnectionPhase.Connected or ConnectionPhase.Reconnecting;

    private FrameworkElement TunnelPreference()
    {
        FrameworkElement Choice(bool tun)
        {
            var title = tun ? "TUN 模式" : "系统代理模式";
            var enabled = tun ? guardCapture.Tun : guardCapture.SystemProxy;
            var copy = new StackPanel();
            copy.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold });
            var description = new TextBlock
            {
                Text = tun
                    ? phase switch
                    {
                        ConnectionPhase.Connected => enabled ? "已开启 · 接管系统流量" : "已关闭 · 系统代理继续工作",
                        ConnectionPhase.Reconnecting => enabled ? "等待恢复 · TUN 仍在接管流量" : "等待恢复 · 暂未通过 TUN 接管流量",
                        _ => "独立开关；全部关闭时停止连接"
                    }
                    : "供浏览器等支持系统代理的应用使用。",
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 12, 0)
            };
            description.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
            copy.Children.Add(description);
            // Both switches are locked during mode changes, updates, busy work, temporary proxy
            // work and the connecting and disconnecting phases; only the system proxy
            // switch is also locked while recovering.
            var toggle = new ToggleButton
            {
                IsChecked = enabled,
                Tag = tun ? "tun-mode" : "system-proxy-mode",
                VerticalAlignment = VerticalAlignment.Center,
                IsEnabled = !changingMode && !updateBusy && !busy && !temporaryWorking
                    && phase is not (ConnectionPhase.Connecting or ConnectionPhase.Disconnecting)
                    && (tun || phase != ConnectionPhase.Reconnecting)
            };
            toggle.SetResourceReference(StyleProperty, "TunSwitch");
            AutomationProperties.SetName(toggle, title);
            // The returned tasks are discarded, so the toggle handlers return before the mode
            // change finishes.
            toggle.Checked += (_, _) => _ = GuardCapture(tun, true);
            toggle.Unchecked += (_, _) => _ = GuardCapture(tun, false);
            return Row(copy, toggle, 12);
        }
        var panel = new StackPanel();
        panel.Children.Add(Choice(true));
        var systemChoice = Choice(false);
        systemChoice.Margin = new Thickness(0, 16, 0, 0);
        panel.Children.Add(systemChoice);
        panel.Children.Add(Caption("TUN 开启后，测速、游戏等应用也能使用代理。两个开关可独立开启；全部关闭时停止连接。"));
        return panel;
    }

    private void PreferenceOptions(StackPanel card, FrameworkElement reconnect)
    {
        var tunnel = TunnelPreference();
        tunnel.Margin = new Thickness(0, 16, 0, 0);
        card.Children.Add(tunnel);
        card.Children.Add(Divider(14));
        card.Children.Add(reconnect);
    }

    private async Task ChooseReconnect()
    {
        // Cancelling the dialog leaves preferences untouched; on accept the choice is saved and
        // the page is rendered before the broker is told whether automatic reconnect is on.
        var dialog = new ReconnectDialog(preferences.Reconnect) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        preferences.Reconnect = dialog.Selected;
        storage.Save(preferences);
        Render();
        await broker.SetAutomatic(dialog.Selected != ReconnectMode.Off);
    }

    private async Task EndGuard()
    {
        // A temporary proxy's parent node becomes the selection again before the lease fields are
        // cleared and the connection stops.
        if (temporaryParent != null) selected = temporaryParent;
        temporaryLease = null;
        temporaryNode = null;
        temporaryParent = null;
        await StopAsync();
        Render();
    }

    private async Task<Node?> SelectReplacement(Node current, Func<bool> stillNeeded, CancellationToken ct)
    {
        // The verified choice is always disposed, even when its node is returned to the caller.
        var choice = await SelectVerified(current, stillNeeded, ct);
        try { return choice?.Node; }
        finally { if (choice != null) await choice.DisposeAsync(); }
    }
}
