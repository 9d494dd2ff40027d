/*
 * Runs server actions on rented temporary exits and drives the diagnostic checklist card.
 * Switching, renewing and deleting each await a server action, then reload the temporary proxy
 * page only if pageEpoch still equals the epoch captured at the start. This keeps a slow action
 * from redrawing a page that has since been replaced. The nested card controller owns the card's
 * visuals: it follows high-contrast brushes while attached, announces outcomes to screen readers,
 * and marks results stale, cancelling any running check, when its validate callback reports a
 * change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    static Task OpenExitMenu(ContextMenu menu)
    {
        menu.IsOpen = true;
        return Task.CompletedTask;
    }

    async Task SwitchExit(string id, bool current, long epoch)
    {
        // current chooses detach for the exit in use and connect otherwise; the remaining
        // arguments are passed exactly as given.
        await TemporaryAction(current ? "detach" : "connect", id, 1, "ANY", "套餐预设地区", 1.5m);
        if (epoch == pageEpoch) await TemporaryProxyPage(false);
    }
    async Task RenewExit(string id, decimal unit, long epoch)
    {
        await TemporaryAction("renew", id, 1, "ANY", "套餐预设地区", unit);
        if (epoch == pageEpoch) await TemporaryProxyPage();
    }
    async Task DeleteExit(string id, long epoch)
    {
        if (System.Windows.MessageBox.Show(this, "删除后无法再使用，订单记录仍可查询。", "删除这个临时 IP？", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
        // When the exit being deleted is the active lease and a parent exists, SetTemporary moves
        // back to that parent before the server delete.
        if (id == temporaryLease && temporaryParent is { } parent) await SetTemporary(null, null, default(DateTimeOffset), parent, null);
        // The owner is read before the awaited request, so the cached entry is only forgotten and
        // catalogRequest only bumped if the same session still owns it afterwards.
        string owner = TemporaryOwner();
        await api.Request(TemporaryApi, "DELETE", new { id }, lifetime.Token);
        if (api.HasSession && owner == TemporaryOwner())
        {
            catalogRequest++;
            TemporaryCatalog.Forget(storage, owner, id);
        }
        if (epoch == pageEpoch) await TemporaryProxyPage();
    }
    /// <summary>
    /// Wraps an action as a click handler so that its exceptions reach Error rather than escaping
    /// the async lambda.
    /// </summary>
    RoutedEventHandler ClickHandler(Func<Task> action) => async (_, _) =>
    {
        try { await action(); } catch (Exception error) { Error(error, null); }
    };
    sealed partial class DiagnosticPage
    {
        public Border frame = null!;
        public TextBlock headline = null!; public CheckGlyph conclusionGlyph = null!; public TextBlock summary = null!;
        public StackPanel card = null!;
        public ChecklistRow environmentRow = null!;
        public bool invalidated;
        public Func<bool>? validate;
        public ChecklistRow[] rows = null!;
        public CancellationTokenSource? running; public DispatcherTimer timer = null!;
        public bool cancelRequested;
        public Button start = null!; public Button cancel = null!;

        public string[] names = null!;
        public void ApplyContrast()
        {
            // Under high contrast, Surface maps to the window brush and every other key to the
            // window text brush; otherwise the overrides are removed so lookups fall back to
            // inherited resources.
            foreach (string key in new[] { "PrimaryText", "Muted", "CheckSuccess", "CheckFailure", "CheckAttention", "CheckNeutral", "Accent", "Line", "Surface" })
                if (SystemParameters.HighContrast) frame.Resources[key] = key == "Surface" ? SystemColors.WindowBrush : SystemColors.WindowTextBrush;
                else frame.Resources.Remove(key);
        }
        /// <summary>
        /// The change is marshalled through the dispatcher before the frame's resources are
        /// touched.
        /// </summary>
        public void Contrast(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(SystemParameters.HighContrast)) window.Dispatcher.InvokeAsync(ApplyContrast); }
        /// <summary>
        /// Attach must be paired with Detach, because the static event keeps this controller
        /// reachable while it is subscribed.
        /// </summary>
        public void Attach(object c, RoutedEventArgs e) { ApplyContrast(); SystemParameters.StaticPropertyChanged += Contrast; }
        public void Detach(object c, RoutedEventArgs e) => SystemParameters.StaticPropertyChanged -= Contrast;
        public void Outcome(string title, string detail, CheckState state)
        {
            headline.Text = title;
            conclusionGlyph.Apply(state, headline);
            summary.Text = detail;
            // The live-region event is raised only when an accessibility client is listening.
            if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                UIElementAutomationPeer.FromElement(headline)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
        public ChecklistRow Row(string name, int i)
        {
            // Every row except the first gets a separator above it; numbering is one-based, so i =
            // 0 becomes row 1 with no separator.
            if (i != 0)
            {
                Border separator = new() { Height = 1 };
                separator.SetResourceReference(Border.BackgroundProperty, "Line");
                card.Children.Add(separator);
            }
            ChecklistRow row = new(name, i + 1);
            card.Children.Add(row); return row;
        }
        public void Invalidate()
        {
            environmentRow.Set(CheckState.Stale, "网络或守护已变化，请重新检查。", "");
            invalidated = true; validate = null;
            foreach (ChecklistRow row in rows) row.Set(CheckState.Stale, "请重新检查。", ""); Outcome("结果已失效", "网络、账户或守护状态已变化。请按当前设置重新检查。", CheckState.Stale);
            running?.Cancel();
        }
        public void ClassifyInvalidation(object? c, EventArgs e)
        {
            // A validate result of false, or an exception, invalidates the card; a null validate
            // does nothing.
            try { if (validate?.Invoke() == false) Invalidate(); }
            catch (Exception) { Invalidate(); }
        }
        public void Close()
        {
            window.diagnosticVisible = false; validate = null;
            running?.Cancel(); timer.Stop();
        }
        public Task Cancel()
        {
            // Only this path sets cancelRequested, whereas Invalidate and Close cancel the run
            // without setting it.
            cancelRequested = true;
            running?.Cancel(); return Task.CompletedTask;
        }
        public CaptureOwner Owner()
        {
            bool owned = window.TunnelRequested || window.stoppingConnection || window.phase == ConnectionPhase.Connecting;
            // With no diagnostic proxy the port is 0; both capture flags are forced true while the
            // mode is changing or the connection is stopping.
            return new(window.diagnosticProxy?.DiagnosticBoundPort ?? 0, window.broker.DiagnosticAdapterLuid, window.changingMode || window.stoppingConnection || owned && window.guardCapture.SystemProxy, window.changingMode || window.stoppingConnection || owned && window.guardCapture.Tun);
        }
    }
}
