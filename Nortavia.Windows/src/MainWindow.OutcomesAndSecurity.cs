/*
 * Runs the proxy's background reporting and node selection, and builds the account-security form.
 * PublishOutcomes loops, sending connection outcomes to the broker only when proxy activity or the
 * outcome revision has changed. ActivateVerified gives proxy.Run a selector that swaps one
 * verified choice for another, and StillIdle checks whether an earlier status report still
 * describes the tunnel. SecurityForm keeps its state in a Verification and a nested Render
 * closure, which redraws the page for step 1 (code entry), step 2 (new password or new email) and
 * the completion card; the input helpers handle the fields' events, and leavePage wipes that state
 * on navigation.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Nortavia.Core;
using Microsoft.Win32;
using FontStyles = System.Windows.FontStyles;
using FontWeights = System.Windows.FontWeights;
using FontFamily = System.Windows.Media.FontFamily;
using Colors = System.Windows.Media.Colors;
using Cursors = System.Windows.Input.Cursors;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// The connection's background reporting and selection, on the fields of the run they serve.
    /// </summary>
    sealed partial class ProxyConnection
    {
    /// <summary>
    /// The loop has no break or return, so it ends only if an awaited call throws.
    /// </summary>
    internal async Task PublishOutcomes(CancellationToken token)
    {
        // Both markers start at zero, so the first pass publishes unless activity and revision are
        // both still zero.
        long publishedActivity = 0, publishedRevision = 0;
        while (true)
        {
            await proxy.WaitForOutcomes(500, token);
            var activity = proxy.ProxyActivity;
            var outcomes = proxy.Outcomes();
            var revision = outcomes.Outcomes.Revision;
            // Skips a pass when nothing moved: with activity 7 and revision 3 already published,
            // the same pair sends nothing.
            if (publishedActivity == activity && revision == publishedRevision) continue;
            // A rejected report leaves the markers unchanged, so the same change is retried on the
            // next pass.
            if (!await window.broker.ReportOutcomes(outcomes, token)) continue;
            // Reads the worker cannot see still mark the node as in use there.
            if (activity != publishedActivity) await window.broker.ReportProxyActivity(token);
            // The markers advance only after the broker accepts the report.
            publishedActivity = activity;
            publishedRevision = revision;
        }
    }

    /// <summary>
    /// The selector captures ready and reassigns it, so the handover lambda passed last always sees
    /// the most recent choice. It yields null when nothing was selected.
    /// </summary>
    internal Task ActivateVerified(VerifiedChoice? ready)
    {
        return proxy.Run(
            status,
            async (current, epoch, activity, token) =>
            {
                // The previous choice is disposed and dropped before a new one is requested, so at
                // most one choice is held at a time.
                if (ready is not null) await ready.DisposeAsync();
                ready = null;
                // The predicate stays true only while ProxyActivity still equals the activity
                // value this call was given.
                ready = await window.SelectVerified(
                    current,
                    () => proxy.ProxyActivity == activity,
                    token);
                // The stored result may be null, and then the selector returns no node.
                return ready?.Node;
            },
            ct, trace, false, () => ready?.Take());
    }

    /// <summary>
    /// Passes the report's FaultEpoch so the verification belongs to that epoch.
    /// </summary>
    internal Task<VerifiedChoice?> VerifyCandidate(TunnelStatus report, Node candidate, CancellationToken token)
        => window.broker.VerifyCandidate(candidate, report.FaultEpoch, token);
    }

    sealed partial class ProxyConnectionRun
    {
    /// <summary>
    /// Returns true only if the token is not cancelled, the latest status is usable and in the same
    /// FaultEpoch, and proxy activity still equals sequence. A non-zero IdleSince also requires the
    /// success count not to exceed it: IdleSince 40 with Success 41 gives false. A null proxy
    /// counts as activity 0 and success 0.
    /// </summary>
    private bool StillIdle(TunnelStatus report, long sequence, CancellationToken token)
    {
        // Volatile.Read takes the latest value written to lastStatus.
        var current = Volatile.Read(ref lastStatus);
        if (!token.IsCancellationRequested && current is not null && IsUsable(current) && current.FaultEpoch == report.FaultEpoch)
        {
            if ((connection.proxy?.ProxyActivity ?? 0L) == sequence)
            {
                if (report.IdleSince != 0L)
                    return (connection.proxy?.Outcomes().Outcomes.Success ?? 0L) <= report.IdleSince;
                return true;
            }
        }
        return false;
    }
    }

    /// <summary>
    /// The password form when email is false, the login e-mail form when it is true; the account
    /// security menu (SecurityPage) opens one or the other.
    /// </summary>
    void SecurityForm(bool email)
    {
        editingAccountSecurity = false;

        // Re-entering this page always begins with no sensitive material. The verification holds
        // the page's code, address, step, expiry and cooldown; the input helpers below change it
        // from their events and redraw the page through its Changed.
        var v = new Verification { window = this, email = email };
        bool complete = false;
        // Empties both password boxes and the captured code, address and sent address. leavePage
        // runs this.
        void clear()
        {
            v.password?.Clear();
            v.again?.Clear();
            v.code = ""; v.target = ""; v.sentEmail = "";
        }
        // Returns silently in preview or during the cooldown. If the request throws, nextSend and
        // sentEmail stay unchanged.
        async Task sendCode(string action)
        {
            if (preview || DateTimeOffset.UtcNow < v.nextSend) return;
            if (action == "SEND_NEW_EMAIL_CODE" && !v.TargetValid()) return;
            var target = v.target.Trim();
            await api.Request("/api/user/account-security", "POST",
                new { action, email = action == "SEND_NEW_EMAIL_CODE" ? target : null },
                lifetime.Token);
            v.nextSend = DateTimeOffset.UtcNow.AddSeconds(60);
            // Records the exact trimmed address the code went to, even if the field was edited
            // meanwhile, so the final submit can compare against it.
            if (action == "SEND_NEW_EMAIL_CODE") v.sentEmail = target;
            Notice.Text = "验证码已发送。";
        }

        void Render()
        {
            // Does nothing until SecurityForm sets active, and again after leavePage clears it.
            if (!v.active) return;
            leavePage = null;
            Back(email ? "更换登录邮箱" : "修改密码", SecurityPage);
            editingAccountSecurity = true;
            leavePage = () => { editingAccountSecurity = false; v.active = false; clear(); };

            if (complete)
            {
                var done = Card(email ? "登录邮箱已更换" : "密码已更新");
                // For email changes the card shows sentEmail, which is restored after Sync.
                done.Children.Add(Caption(email ? v.sentEmail : "下次登录请使用新密码。"));
                done.Children.Add(Button("完成", () => { SecurityPage(); return Task.CompletedTask; }, true));
                return;
            }

            var progress = new Grid { Margin = new Thickness(0, 0, 0, 22) };
            progress.ColumnDefinitions.Add(new());
            progress.ColumnDefinitions.Add(new());
            for (var i = 0; i < 2; i++)
            {
                var bar = new Border
                {
                    Height = 4,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(i == 0 ? 0 : 3, 0, i == 0 ? 3 : 0, 0),
                    Background = Brush("Ink"),
                    Opacity = i < v.step ? 1 : .12
                };
                Grid.SetColumn(bar, i);
                progress.Children.Add(bar);
            }
            Page.Children.Add(progress);
            Page.Children.Add(Caption($"第 {v.step} 步，共 2 步"));
            Page.Children.Add(Text(
                email ? (v.step == 1 ? "验证当前邮箱" : "绑定新邮箱")
                      : (v.step == 1 ? "接收邮箱验证码" : "设置新密码"),
                22, true));
            Page.Children.Add(Caption(email
                ? (v.step == 1 ? $"先确认 {Bootstrap("account", "email")} 由你使用。"
                             : "当前邮箱已验证，请接收新邮箱验证码。")
                : (v.step == 1 ? $"验证码将发送至 {Bootstrap("account", "email")}"
                             : "验证码与新密码将在提交时一起验证。")));

            var card = Card();
            TextBox? address = null;
            TextBox? codeInput = null;
            Button? submitButton = null;

            // Both email steps and password step 1 show code entry. Password step 2 falls through
            // to the password form.
            if (email || v.step == 1)
            {
                // The code field's helper filters the typed code and enables the send and submit
                // buttons; its parts are filled in below, before any typing can happen.
                var form = new VerificationForm { verification = v };
                var codeField = new CodeInput { form = form };
                v.input = codeField;
                if (email && v.step == 2)
                {
                    card.Children.Add(Text("新登录邮箱", 15, true));
                    address = new TextBox { Tag = "输入新邮箱地址", Text = v.target, FontSize = 17 };
                    card.Children.Add(address);
                    // Editing the address discards any typed code, because that code was requested
                    // for the earlier address.
                    address.TextChanged += new AddressInput { address = address, codeInput = codeField }.AddressTextChanged;
                }
                card.Children.Add(Text(email ? (v.step == 1 ? "当前邮箱验证码" : "新邮箱验证码") : "邮箱验证码", 15, true));
                codeInput = new TextBox
                {
                    Tag = "6 位验证码",
                    Text = v.code,
                    MaxLength = 6,
                    FontSize = 20,
                    MinWidth = 90,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Margin = new Thickness(0),
                    Padding = new Thickness(0)
                };
                System.Windows.Documents.Typography.SetNumeralAlignment(codeInput, System.Windows.FontNumeralAlignment.Tabular);
                var send = Plain(new TextBlock { Text = "获取验证码", FontSize = 15, FontWeight = FontWeights.SemiBold }, () => sendCode(email
                    ? (v.step == 1 ? "SEND_CURRENT_EMAIL_CODE" : "SEND_NEW_EMAIL_CODE")
                    : "SEND_PASSWORD_CODE"));
                send.MinHeight = 24;
                send.HorizontalAlignment = HorizontalAlignment.Right;
                card.Children.Add(new Border
                {
                    Child = Row(codeInput, send, 12),
                    Background = Brush("Paper"), CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 20)
                });
                codeField.input = codeInput;
                codeField.send = send;
                codeInput.TextChanged += codeField.InputChanged;
                if (!email)
                {
                    card.Children.Add(Caption("收到邮件后填写 6 位数字验证码。"));
                    // Password step 1 checks only the code's format. The server checks the code
                    // together with the new password at submit.
                    submitButton = Button("下一步", () =>
                    {
                        if (!v.CodeComplete()) return Task.CompletedTask;
                        v.step = 2; Render();
                        return Task.CompletedTask;
                    }, true);
                    card.Children.Add(submitButton);
                }
                else
                {
                    submitButton = Button(v.step == 1 ? "验证并继续" : "确认更换邮箱", async () =>
                    {
                        if (preview || !v.CodeComplete()) return;
                        if (v.step == 1)
                        {
                            await api.Request("/api/user/account-security", "POST",
                                new { action = "CONFIRM_CURRENT_EMAIL", v.code }, lifetime.Token);
                            // Re-reads state after confirming. The window is turned into a local
                            // expiry on the client clock.
                            var state = await api.Request("/api/user/account-security", "GET", null, lifetime.Token);
                            var left = state.GetProperty("minutesLeft").GetInt32();
                            if (!state.GetProperty("confirmed").GetBoolean() || left <= 0)
                            {
                                Notice.Text = "请重新验证当前邮箱。"; return; }
                            v.expires = DateTimeOffset.UtcNow.AddMinutes(left);
                            v.step = 2;
                            v.code = "";
                            // Resetting the cooldown lets the automatic send at the end of Render
                            // request the new-email code straight away.
                            v.nextSend = DateTimeOffset.MinValue;
                            Render();
                            return;
                        }

                        // Once the window has passed, the flow returns to step 1 to confirm the
                        // current email again.
                        if (DateTimeOffset.UtcNow >= v.expires)
                        {
                            v.step = 1; v.code = ""; Render(); return;
                        }
                        // The code must have been sent to the address now in the field, and some
                        // code must have been sent.
                        if (v.sentEmail != v.target.Trim() || v.sentEmail.Length == 0) return;
                        await api.Request("/api/user/account-security", "POST",
                            new { action = "CHANGE_EMAIL", v.code }, lifetime.Token);
                        complete = true; v.code = "";
                        // sentEmail is saved before Sync and restored after it, so the completion
                        // card shows the new address.
                        var completedAddress = v.sentEmail;
                        await Sync(false);
                        v.sentEmail = completedAddress;
                        Render();
                    }, true);
                    card.Children.Add(submitButton);
                    if (v.step == 2)
                        card.Children.Add(Button("重新验证原邮箱", () =>
                        {
                            // Clearing sentEmail forces a new code to the new address after
                            // re-confirming.
                            v.step = 1; v.code = ""; v.sentEmail = ""; Render();
                            return Task.CompletedTask;
                        }, false));
                }
                form.submit = submitButton;
                codeField.Update();
                // Every second the send button is re-enabled only after the cooldown, and in email
                // step 2 only for a well-formed address; a lapsed e-mail confirmation returns to
                // step 1.
                pageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                pageTimer.Tick += codeField.Tick;
                pageTimer.Start();
                // Each render of a code step requests a code automatically, and a failure is shown
                // as the send button shows it. The cooldown makes re-renders within 60 seconds
                // send nothing.
                ClickHandler(() => sendCode(email
                    ? (v.step == 1 ? "SEND_CURRENT_EMAIL_CODE" : "SEND_NEW_EMAIL_CODE")
                    : "SEND_PASSWORD_CODE"))(send, new RoutedEventArgs());
                return;
            }

            v.password = new PasswordBox { Tag = "输入新密码", FontSize = 17 };
            card.Children.Add(Text("新密码", 15, true));
            card.Children.Add(v.password);
            card.Children.Add(Caption("8–128 位，至少包含一个字母和一个数字。"));
            v.again = new PasswordBox { Tag = "再次输入新密码", FontSize = 17 };
            card.Children.Add(Text("确认新密码", 15, true));
            card.Children.Add(v.again);
            var mismatch = Caption("");
            card.Children.Add(mismatch);
            submitButton = Button("确认修改密码", async () =>
            {
                if (preview) return;
                // The password is read before the request and sent together with the step-1 code.
                var candidate = v.password.Password;
                try
                {
                    await api.Request("/api/user/account-security", "POST",
                        new { action = "CHANGE_PASSWORD", v.code, password = candidate },
                        lifetime.Token);
                    complete = true; v.code = ""; Render();
                }
                finally { v.password.Clear(); v.again.Clear(); }
            }, true);
            // Stays disabled until both boxes are non-empty and equal.
            submitButton.IsEnabled = false;
            card.Children.Add(submitButton);

            // The password helper checks the rules shown above and that both boxes agree, and
            // shows the mismatch.
            var passwordField = new PasswordInput { mismatch = mismatch, form = new VerificationForm { verification = v, submit = submitButton } };
            v.password.PasswordChanged += passwordField.PasswordChanged;
            v.again.PasswordChanged += passwordField.AgainChanged;

            card.Children.Add(Button("返回填写验证码", () =>
            {
                // Only the passwords are cleared; code keeps its value, so step 1 shows the code
                // again.
                v.password.Clear(); v.again.Clear();
                v.step = 1; Render();
                return Task.CompletedTask;
            }, false));
        }

        // Must be set before the first Render, which returns immediately while inactive.
        v.active = true;
        v.render = Render;
        Render();
        // The e-mail flow skips to step 2 when the current address was confirmed shortly before.
        if (email && !preview) _ = v.CheckAuthentication();
    }

}
