/*
 * Small helper objects nested in the main window hold references to controls and to shared window
 * state, and their methods serve as event handlers. The verification helpers all read and write
 * one Verification object (code, step, target, expiry) and recompute which buttons are enabled
 * after every change. ConnectionProgressView rebuilds its texts from the window's phase and rule
 * progress on each timer tick. The diagnostic helpers run sends and receipt checks through
 * window.Work, and re-render only if the window's page epoch still equals the one captured when
 * the page was built. ResponsiveLayout and RegionPicker handle width-driven layout and a filtered
 * region dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    private sealed partial class Verification
    {
        public MainWindow window = null!;
        public bool email, active;
        /// <summary>
        /// step is 1 or 2. expires ends the window that follows confirming the current email;
        /// nextSend sets the resend gap, and MinValue allows an immediate send.
        /// </summary>
        public int step = 1;
        public string code = "", target = "", sentEmail = "";
        public DateTimeOffset expires = DateTimeOffset.MinValue, nextSend = DateTimeOffset.MinValue;
        public PasswordBox? password, again;
        /// <summary>
        /// The page's redraw and its code field, set by SecurityForm.
        /// </summary>
        public Action? render;
        public CodeInput? input;

        /// <summary>
        /// Exactly six ASCII digits: "012345" passes, "12345" fails.
        /// </summary>
        internal bool CodeComplete() => System.Text.RegularExpressions.Regex.IsMatch(code, "^[0-9]{6}$");
        internal bool TargetValid() => System.Text.RegularExpressions.Regex.IsMatch(target.Trim(), @"^[^\s@]+@[^\s@]+\.[^\s@]+$");
        internal void Changed() => render?.Invoke();
        /// <summary>
        /// A new address voids the typed code, so the code field is emptied and its buttons
        /// rechecked.
        /// </summary>
        internal void AddressChanged() => input?.Clear();

        /// <summary>
        /// Asks the server whether the account is already confirmed. When it is, with minutesLeft
        /// above zero, the flow jumps to step 2 with an expiry that far ahead; minutesLeft 5 gives
        /// an expiry five minutes from now, after which Tick drops email flows back to step 1.
        /// </summary>
        internal async Task CheckAuthentication()
        {
            try
            {
                var response = await window.api.Request("/api/user/account-security", "GET", null, window.lifetime.Token);
                // Rechecked after the await because the user may have left the page, moved on, or
                // begun typing a code while the request ran, and a late reply must not override
                // that.
                if (!active || step != 1 || code.Length > 0) return;
                var left = response.GetProperty("minutesLeft").GetInt32();
                if (response.GetProperty("confirmed").GetBoolean() && left > 0)
                {
                    expires = DateTimeOffset.UtcNow.AddMinutes(left);
                    step = 2;
                    Changed();
                }
            }
            catch (Exception exception) { if (active) window.Error(exception); }
        }
    }

    /// <summary>
    /// Shared by CodeInput and PasswordInput; submit can be null, which CodeInput checks for.
    /// </summary>
    private sealed class VerificationForm
    {
        public Button submit;
        public Verification verification;
    }

    private sealed class CodeInput
    {
        public TextBox input;
        public Button send;
        public VerificationForm form;

        internal void Update()
        {
            var verification = form.verification;
            input.Text = verification.code;
            // Rounds the remaining cooldown up and never below zero: 2.1 s left shows 3, and any
            // past time gives 0, which brings back the request label.
            var seconds = Math.Max(0, (int)Math.Ceiling((verification.nextSend - DateTimeOffset.UtcNow).TotalSeconds));
            ((TextBlock)send.Content).Text = seconds > 0 ? $"{seconds}s 后重发" : "获取验证码";
            // In the email flow at step 2, a new code can only be requested once the typed target
            // is valid.
            send.IsEnabled = !verification.window.busy && seconds == 0 && (!verification.email || verification.step == 1 || verification.TargetValid());
            // At email step 2, submitting needs a code sent to the address as currently typed,
            // trimmed and non-empty, so editing the address blocks submit.
            if (form.submit != null)
                form.submit.IsEnabled = (!verification.email || !verification.window.busy)
                    && verification.CodeComplete()
                    && (!verification.email || verification.step == 1 || verification.sentEmail == verification.target.Trim() && verification.sentEmail.Length > 0);
        }

        internal void InputChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps only ASCII digits, at most six: "12a3456789" becomes "123456".
            var digits = new string(input.Text.Where(char.IsAsciiDigit).Take(6).ToArray());
            form.verification.code = digits;
            // Writes back only when filtering changed something; the TextChanged this raises then
            // finds equal text and stops, and the caret is moved to the end.
            if (input.Text != digits)
            {
                input.Text = digits;
                input.CaretIndex = digits.Length;
            }
            Update();
        }

        internal void Clear()
        {
            input.Text = "";
            Update();
        }

        internal void Tick(object sender, EventArgs e)
        {
            var verification = form.verification;
            // An email step-2 confirmation lapses at its expiry, returning to step 1 with the code
            // wiped; preview mode never lapses.
            if (verification.email && verification.step == 2 && !verification.window.preview && DateTimeOffset.UtcNow >= verification.expires)
            {
                verification.step = 1;
                verification.code = "";
                verification.Changed();
                return;
            }
            Update();
        }
    }

    private sealed class AddressInput
    {
        public TextBox address;
        public CodeInput codeInput;

        internal void AddressTextChanged(object sender, TextChangedEventArgs e)
        {
            var verification = codeInput.form.verification;
            // Any edit to the address voids the sent address and the typed code, so the user must
            // request a fresh code for the new target.
            verification.target = address.Text;
            verification.sentEmail = "";
            verification.code = "";
            verification.AddressChanged();
        }
    }

    private sealed class PasswordInput
    {
        public TextBlock mismatch;
        public VerificationForm form;

        internal void Validate()
        {
            var verification = form.verification;
            var text = verification.password.Password;
            // The mismatch message appears only after something is typed in the confirmation box.
            mismatch.Text = verification.again.Password.Length > 0 && text != verification.again.Password ? "两次输入的密码不一致" : "";
            // Rules: 8 to 128 characters, at least one ASCII letter and one ASCII digit, matching
            // confirmation, and a complete code; "abcdefg1" passes, "abcdefgh" fails.
            form.submit.IsEnabled = !verification.window.busy
                && text.Length >= 8 && text.Length <= 128
                && text.Any(char.IsAsciiLetter)
                && text.Any(char.IsAsciiDigit)
                && text == verification.again.Password
                && verification.CodeComplete();
        }

        internal void PasswordChanged(object sender, RoutedEventArgs e) => Validate();

        internal void AgainChanged(object sender, RoutedEventArgs e) => Validate();
    }

    private sealed class ConnectionProgressView
    {
        public MainWindow window;
        public ProgressBar bar;
        public TextBlock stage;
        public TextBlock detail;

        internal void Refresh()
        {
            var now = DateTimeOffset.UtcNow;
            var progress = window.ruleProgress;
            // With no start time the difference is zero, and a negative span is clamped to zero.
            var elapsed = (int)Math.Max(0d, (now - window.connectionStarted.GetValueOrDefault(now)).TotalSeconds);
            var downloading = window.phase == ConnectionPhase.Preparing && progress?.Stage == "下载规则";
            // The bar is determinate only while rules are downloading and the total size is known.
            var sized = downloading && progress?.Total > 0;
            bar.IsIndeterminate = !sized;
            // Received 300 of Total 1200 gives 25, shown later as "25%".
            bar.Value = sized ? Math.Clamp(100d * progress.Received / progress.Total.Value, 0d, 100d) : 0d;
            // Connecting shows the tunnel's stage, or a TUN or system-proxy message; otherwise the
            // rule stage is shown, with the file number out of 2 when positive and the percentage
            // when sized.
            stage.Text = window.phase == ConnectionPhase.Connecting
                ? StageLabel(window.runtime?.Stage) ?? (window.guardCapture.Tun ? "正在准备 TUN 连接…" : "正在验证线路并启动系统代理…")
                : progress == null
                    ? "正在准备分流规则…"
                    : progress.Stage + (progress.FileNumber > 0 ? $"（{progress.FileNumber}/2）" : "") + (sized ? $" · {bar.Value:F0}%" : "…");
            var file = downloading
                ? progress.File + " · " + Bytes(progress.Received.ToString()) + (progress.Total > 0 ? " / " + Bytes(progress.Total.Value.ToString()) : " 已下载") + " · "
                : "";
            // Adds a hint once rule progress has not been updated for 10 seconds.
            var waiting = window.phase == ConnectionPhase.Preparing && (now - window.ruleProgressAt).TotalSeconds >= 10d ? " · 等待响应，可随时取消" : "";
            detail.Text = file + $"已用时 {elapsed} 秒" + waiting + "\n点击“取消连接”即可停止。";
        }

        internal void Tick(object sender, EventArgs e) => Refresh();

        /// <summary>
        /// Clears the window's refresh hook so nothing keeps updating these controls.
        /// </summary>
        internal void Detach() => window.refreshConnectionProgress = null;
    }

    /// <summary>
    /// Holds the receipt, owner and draft captured when the page was built; epoch is the page epoch
    /// at that time, used to skip re-rendering if the user navigated away meanwhile.
    /// </summary>
    private sealed partial class DiagnosticPage
    {
        public MainWindow window;
        public DiagnosticReceipt receipt;
        public string owner;
        public DiagnosticDraft draft;
        public TextBlock status;
        public long epoch;

        internal void Back()
        {
            window.Clear();
            window.tab = 3;
            window.Render();
        }

        internal Task Copy()
        {
            // The server receipt line is added only once the state is Received, preferring
            // TicketNo over ServerId.
            Clipboard.SetText(receipt.Id + "\n" + receipt.Status + (receipt.State == DiagnosticState.Received ? "\n服务端回执：" + (receipt.TicketNo ?? receipt.ServerId) : ""));
            window.Notice.Text = "已复制编号及接收状态";
            return Task.CompletedTask;
        }

        internal Task Rebuild()
        {
            // Ignored while busy; otherwise drops the draft so the page builds a new one.
            if (window.busy) return Task.CompletedTask;
            window.diagnosticDraft = null;
            window.Diagnostics();
            return Task.CompletedTask;
        }

        internal Task Send() => window.Work(SendAsync);

        internal async Task SendAsync()
        {
            // If the current owner differs from the one the page was built for, the page is
            // rebuilt and nothing is sent.
            if (window.DiagnosticOwner() != owner)
            {
                window.Diagnostics();
                return;
            }
            // Sends only outside preview, only a receipt still in Local state, and only after the
            // user confirms.
            if (window.preview || window.diagnosticReceipt?.State != DiagnosticState.Local || !window.Confirm("连接诊断", "发送当前预览的诊断结果？")) return;
            // Send gets the POST, the history saver, the lifetime token, a callback that shows
            // each intermediate receipt, and a trace keyed by characters 4 to 15 of the receipt
            // Id.
            var outcome = await DiagnosticOperations.Send(
                draft,
                (payload, ct) => window.api.Request("/api/user/tickets", "POST", DiagnosticDraft.Ticket(payload), ct),
                window.DiagnosticHistory.Save,
                window.lifetime.Token,
                r =>
                {
                    window.diagnosticReceipt = r;
                    status.Text = r.Status;
                },
                new ConnectionTrace(draft.Receipt.Id.Substring(4, 12), null, window.ConnectionLog.Add));
            window.diagnosticReceipt = outcome.Receipt;
            // The receipt is kept before this check, so a lost session still leaves the window
            // holding the latest state.
            if (!window.api.HasSession)
            {
                window.Error(new InvalidDataException("SESSION_EXPIRED"));
                return;
            }
            // When the history save failed, the user is told to copy the number and status by
            // hand.
            window.Notice.Text = outcome.Saved ? outcome.Receipt.Status : "回执记录未能保存，请复制编号及状态。";
            if (window.pageEpoch == epoch) window.Diagnostics();
        }

        internal Task Verify() => window.Work(VerifyAsync);

        internal async Task VerifyAsync()
        {
            if (window.preview) return;
            status.Text = "正在核对服务端回执…";
            // Reconciles the receipt against the ticket list; the result is saved and shown even
            // when no match is found, and nothing is re-sent.
            var reconciled = DiagnosticJournal.Reconcile(receipt, await window.api.Request("/api/user/tickets", "GET", null, window.lifetime.Token));
            window.DiagnosticHistory.Save(reconciled);
            window.diagnosticReceipt = reconciled;
            window.Notice.Text = reconciled.State == DiagnosticState.Received ? reconciled.Status : "暂未找到匹配回执，不会自动重复发送。";
            if (window.pageEpoch == epoch) window.Diagnostics();
        }
    }

    /// <summary>
    /// Same reconciliation as VerifyAsync but for a captured receipt, without the preview check and
    /// without replacing the window's current receipt.
    /// </summary>
    private sealed class ReceiptCheck
    {
        public DiagnosticReceipt captured;
        public DiagnosticPage page;

        internal Task Check() => page.window.Work(CheckAsync);

        internal async Task CheckAsync()
        {
            var reconciled = DiagnosticJournal.Reconcile(captured, await page.window.api.Request("/api/user/tickets", "GET", null, page.window.lifetime.Token));
            page.window.DiagnosticHistory.Save(reconciled);
            page.window.Notice.Text = reconciled.Status;
            if (page.window.pageEpoch == page.epoch) page.window.Diagnostics();
        }
    }

    private sealed class ResponsiveLayout
    {
        public Grid grid;
        public StackPanel right;

        internal void Arrange(double width)
        {
            // From 790 wide the right panel sits in column 1 at 0.85 star width with an 18 left
            // margin; narrower, that column collapses to zero and the panel moves under the first,
            // into row 1.
            var wide = width >= 790d;
            grid.ColumnDefinitions[1].Width = wide ? new GridLength(0.85, GridUnitType.Star) : new GridLength(0d);
            Grid.SetColumn(right, wide ? 1 : 0);
            Grid.SetRow(right, wide ? 0 : 1);
            right.Margin = new Thickness(wide ? 18 : 0, 0, 0, 0);
        }

        internal void SizeChanged(object sender, SizeChangedEventArgs e) => Arrange(e.NewSize.Width);
    }

    /// <summary>
    /// Wraps a node so it can be passed as a predicate matching nodes in the same tunnel;
    /// ParentMatch does the same for a parent node.
    /// </summary>
    private sealed class FrontMatch
    {
        public Node front;

        internal bool Matches(Node n) => n.SameTunnel(front);
    }

    private sealed class ParentMatch
    {
        public Node parent;

        internal bool Matches(Node n) => n.SameTunnel(parent);
    }

    private sealed class RegionPicker
    {
        public TextBox query;
        public IReadOnlyDictionary<string, string> regions;
        public ListBox options;
        public MainWindow window;
        public TextBlock empty;
        public string code;
        public Window dialog;
        public Button accept;

        internal void Filter()
        {
            var term = query.Text.Trim();
            // Matches the term inside the region name, case-sensitive, or inside the code,
            // ignoring case; an empty term matches all. The "ANY" entry shows its name without the
            // code.
            // Names sort the list, and at most 80 regions are shown.
            var matches = regions
                .Where(r => r.Value.Contains(term) || r.Key.Contains(term, StringComparison.OrdinalIgnoreCase))
                .OrderBy(r => r.Value).Take(80)
                .Select(r => KeyValuePair.Create(r.Key, r.Key == "ANY" ? r.Value : r.Value + "   " + r.Key))
                .ToList();
            options.ItemsSource = matches;
            // Preselects the current temporary region, and a single remaining match is selected
            // automatically.
            options.SelectedValue = window.temporaryRegion;
            if (matches.Count == 1) options.SelectedIndex = 0;
            empty.Visibility = matches.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void Accept()
        {
            // Without a selection nothing happens, so the dialog stays open; setting DialogResult
            // to true closes it.
            if (options.SelectedValue is string selected)
            {
                code = selected;
                dialog.DialogResult = true;
            }
        }

        internal void QueryChanged(object sender, TextChangedEventArgs e) => Filter();

        /// <summary>
        /// Accept is enabled only while something is selected.
        /// </summary>
        internal void SelectionChanged(object sender, SelectionChangedEventArgs e) => accept.IsEnabled = options.SelectedIndex >= 0;

        internal void AcceptClick(object sender, RoutedEventArgs e) => Accept();

        internal void OptionsDoubleClick(object sender, MouseButtonEventArgs e) => Accept();

        internal void DialogKeyDown(object sender, KeyEventArgs e)
        {
            // Escape closes the dialog with a false result, leaving code unchanged.
            if (e.Key == Key.Escape) dialog.DialogResult = false;
        }

        internal void DialogLoaded(object sender, RoutedEventArgs e) => query.Focus();
    }

    private sealed partial class TemporaryView
    {
        public MainWindow window;
        public JsonElement displayed;
        public Grid visibleColumns;
        public Button historyButton;
        public string active;
        public TaskCompletionSource regionDialog;
        public long epoch;
        public Node front;
        public SolidColorBrush pine;
        public bool exitLive;
        public TextBlock headline;

        /// <summary>
        /// Only clears the visibility flag; the window redraws elsewhere.
        /// </summary>
        internal void Hide() => window.temporaryPageVisible = false;

        internal Task ShowHistory()
        {
            window.ShowTemporaryHistory(displayed);
            return Task.CompletedTask;
        }
    }
}
