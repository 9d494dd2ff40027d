/*
 * Runs the proxy's background reporting and node selection, and builds the account-security page.
 * PublishOutcomes loops, sending connection outcomes to the broker only when proxy activity or the
 * outcome revision has changed. ActivateVerified gives proxy.Run a selector that swaps one
 * verified choice for another, and StillIdle checks whether an earlier status report still
 * describes the tunnel. SecurityForm, opened from the security page's menu for the password or the
 * e-mail, keeps all its state in captured locals and a nested Render closure, which redraws the
 * page for step 1 (code entry), step 2 (new password or new email) and the completion card;
 * leavePage wipes that state on navigation.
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
    /// The loop has no break or return, so it ends only if an awaited call throws.
    /// </summary>
    private async Task PublishOutcomes(CancellationToken token)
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
            if (!await pd.broker.ReportOutcomes(outcomes, token)) continue;
            // The markers advance only after the broker accepts the report.
            publishedActivity = activity;
            publishedRevision = revision;
        }
    }

    /// <summary>
    /// The selector captures ready and reassigns it, so the handover lambda passed last always sees
    /// the most recent choice. It yields null when nothing was selected.
    /// </summary>
    private Task ActivateVerified(VerifiedChoice ready)
    {
        return proxy.Run(
            status,
            async (current, c, activity, token) =>
            {
                // The previous choice is disposed before a new one is requested, so at most one
                // choice is held at a time.
                if (ready is not null) await ready.DisposeAsync();
                // The predicate stays true only while ProxyActivity still equals the activity
                // value this call was given.
                var selected = await pd.SelectVerified(
                    current,
                    () => proxy.ProxyActivity == activity,
                    token);
                // The stored result may be null, and then the selector returns no node.
                ready = selected;
                return ready?.Node;
            },
            ct, trace, false, () => ready?.Take());
    }

    /// <summary>
    /// Passes the report's FaultEpoch so the verification belongs to that epoch.
    /// </summary>
    private Task<VerifiedChoice> VerifyCandidate(TunnelStatus report, Node candidate, CancellationToken token)
        => pd.broker.VerifyCandidate(candidate, report.FaultEpoch, token);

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
            if ((proxy?.ProxyActivity ?? 0L) == sequence)
            {
                if (report.IdleSince != 0L)
                    return (proxy?.Outcomes().Outcomes.Success ?? 0L) <= report.IdleSince;
                return true;
            }
        }
        return false;
    }

    void SecurityForm(bool email)
    {
        editingAccountSecurity = false;

        // Re-entering this page always begins with no sensitive material.
        string code = "", target = "", sentEmail = "";
        PasswordBox? password = null, again = null;
        bool active = false, complete = false;
        // step is 1 or 2. expires ends the window that follows confirming the current email.
        // nextSend sets the 60-second resend gap, and MinValue allows an immediate send.
        int step = 1;
        Action? resetCode = null;
        DateTimeOffset expires = DateTimeOffset.MinValue, nextSend = DateTimeOffset.MinValue;
        // Empties both password boxes and the captured code, address and sent address. leavePage
        // runs this.
        void clear()
        {
            password?.Clear();
            again?.Clear();
            code = ""; target = ""; sentEmail = "";
        }
        // Returns silently in preview or during the cooldown. If the request throws, nextSend and
        // sentEmail stay unchanged.
        async Task sendCode(string action)
        {
            if (preview || DateTimeOffset.UtcNow < nextSend) return;
            if (action == "SEND_NEW_EMAIL_CODE" && !validAddress()) return;
            await api.Request("/api/user/account-security", "POST",
                new { action, email = action == "SEND_NEW_EMAIL_CODE" ? target.Trim() : null },
                lifetime.Token);
            nextSend = DateTimeOffset.UtcNow.AddSeconds(60);
            // Records the exact trimmed address the code went to, so the final submit can compare
            // against it.
            if (action == "SEND_NEW_EMAIL_CODE") sentEmail = target.Trim();
            Notice.Text = "验证码已发送。";
        }
        // Exactly six ASCII digits: "012345" passes, "12345" fails.
        bool validCode() => Regex.IsMatch(code, "^[0-9]{6}$");
        bool validAddress() => Regex.IsMatch(target.Trim(), @"^[^\s@]+@[^\s@]+\.[^\s@]+$");

        void Render()
        {
            // Does nothing until SecurityPage sets active, and again after leavePage clears it.
            if (!active) return;
            leavePage = null;
            Back(email ? "更换登录邮箱" : "修改密码", SecurityPage);
            editingAccountSecurity = true;
            leavePage = () => { editingAccountSecurity = false; active = false; clear(); };

            if (complete)
            {
                var done = Card(email ? "登录邮箱已更换" : "密码已更新");
                // For email changes the card shows sentEmail, which is restored after Sync.
                done.Children.Add(Caption(email ? sentEmail : "下次登录请使用新密码。"));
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
                    Opacity = i < step ? 1 : .12
                };
                Grid.SetColumn(bar, i);
                progress.Children.Add(bar);
            }
            Page.Children.Add(progress);
            Page.Children.Add(Caption($"第 {step} 步，共 2 步"));
            Page.Children.Add(Text(
                email ? (step == 1 ? "验证当前邮箱" : "绑定新邮箱")
                      : (step == 1 ? "接收邮箱验证码" : "设置新密码"),
                22, true));
            Page.Children.Add(Caption(email
                ? (step == 1 ? $"先确认 {Bootstrap("account", "email")} 由你使用。"
                             : "当前邮箱已验证，请接收新邮箱验证码。")
                : (step == 1 ? $"验证码将发送至 {Bootstrap("account", "email")}"
                             : "验证码与新密码将在提交时一起验证。")));

            var card = Card();
            TextBox? address = null;
            TextBox? codeInput = null;
            UIElement? submitButton = null;

            // Both email steps and password step 1 show code entry. Password step 2 falls through
            // to the password form.
            if (email || step == 1)
            {
                if (email && step == 2)
                {
                    card.Children.Add(Text("新登录邮箱", 15, true));
                    address = new TextBox { Tag = "输入新邮箱地址", Text = target, FontSize = 17 };
                    card.Children.Add(address);
                    // Editing the address discards any typed code, because that code was requested
                    // for the earlier address. codeInput and submitButton are assigned later in
                    // this same Render, before any typing can happen.
                    address.TextChanged += (_, _) => { target = address.Text; if (codeInput!.Text.Length != 0) { codeInput.Text = ""; code = ""; } submitButton!.IsEnabled = email ? validCode() && validAddress() : validCode(); };
                }
                card.Children.Add(Text(email ? (step == 1 ? "当前邮箱验证码" : "新邮箱验证码") : "邮箱验证码", 15, true));
                codeInput = new TextBox
                {
                    Tag = "6 位验证码",
                    Text = code,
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
                    ? (step == 1 ? "SEND_CURRENT_EMAIL_CODE" : "SEND_NEW_EMAIL_CODE")
                    : "SEND_PASSWORD_CODE"));
                send.MinHeight = 24;
                send.HorizontalAlignment = HorizontalAlignment.Right;
                card.Children.Add(new Border
                {
                    Child = Row(codeInput, send, 12),
                    Background = Brush("Paper"), CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 20)
                });
                codeInput.TextChanged += (_, _) => { code = codeInput.Text; submitButton!.IsEnabled = email ? validCode() && validAddress() : validCode(); };
                // Stores a way to empty the code box from outside this Render.
                resetCode = () => { codeInput.Text = ""; code = ""; };
                if (!email)
                {
                    card.Children.Add(Caption("收到邮件后填写 6 位数字验证码。"));
                    // Password step 1 checks only the code's format. The server checks the code
                    // together with the new password at submit.
                    submitButton = Button("下一步", () =>
                    {
                        if (!validCode()) return Task.CompletedTask;
                        step = 2; Render();
                        return Task.CompletedTask;
                    }, true);
                    card.Children.Add(submitButton);
                }
                else
                {
                    submitButton = Button(step == 1 ? "验证并继续" : "确认更换邮箱", async () =>
                    {
                        if (preview || !validCode()) return;
                        if (step == 1)
                        {
                            await api.Request("/api/user/account-security", "POST",
                                new { action = "CONFIRM_CURRENT_EMAIL", code }, lifetime.Token);
                            // Re-reads state after confirming. The window is turned into a local
                            // expiry on the client clock.
                            var state = await api.Request("/api/user/account-security", "GET", null, lifetime.Token);
                            var left = state.GetProperty("minutesLeft").GetInt32();
                            if (!state.GetProperty("confirmed").GetBoolean() || left <= 0)
                            {
                                Notice.Text = "请重新验证当前邮箱。"; return; }
                            expires = DateTimeOffset.UtcNow.AddMinutes(left);
                            step = 2;
                            code = "";
                            // Resetting the cooldown lets the automatic send at the end of Render
                            // request the new-email code straight away.
                            nextSend = DateTimeOffset.MinValue;
                            Render();
                            return;
                        }

                        // Once the window has passed, the flow returns to step 1 to confirm the
                        // current email again.
                        if (DateTimeOffset.UtcNow >= expires)
                        {
                            step = 1; code = ""; Render(); return;
                        }
                        // The code must have been sent to the address now in the field, and some
                        // code must have been sent.
                        if (sentEmail != target.Trim() || sentEmail.Length == 0) return;
                        await api.Request("/api/user/account-security", "POST",
                            new { action = "CHANGE_EMAIL", code }, lifetime.Token);
                        complete = true; code = "";
                        // sentEmail is saved before Sync and restored after it, so the completion
                        // card shows the new address.
                        var completedAddress = sentEmail;
                        await Sync(false);
                        sentEmail = completedAddress;
                        Render();
                    }, true);
                    card.Children.Add(submitButton);
                    if (step == 2)
                        card.Children.Add(Button("重新验证原邮箱", () =>
                        {
                            // Clearing sentEmail forces a new code to the new address after
                            // re-confirming.
                            step = 1; code = ""; sentEmail = ""; Render();
                            return Task.CompletedTask;
                        }, false));
                }
                // Every second the send button is re-enabled only after the cooldown, and in email
                // step 2 only for a well-formed address.
                pageTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                pageTimer.Tick += (_, _) =>
                    send.IsEnabled = DateTimeOffset.UtcNow >= nextSend &&
                        (!email || step != 2 || validAddress());
                pageTimer.Start();
                // Each render of a code step requests a code automatically. The cooldown makes
                // re-renders within 60 seconds send nothing.
                sendCode(email
                    ? (step == 1 ? "SEND_CURRENT_EMAIL_CODE" : "SEND_NEW_EMAIL_CODE")
                    : "SEND_PASSWORD_CODE");
                return;
            }

            password = new PasswordBox { Tag = "输入新密码", FontSize = 17 };
            card.Children.Add(Text("新密码", 15, true));
            card.Children.Add(password);
            card.Children.Add(Caption("8–128 位，至少包含一个字母和一个数字。"));
            again = new PasswordBox { Tag = "再次输入新密码", FontSize = 17 };
            card.Children.Add(Text("确认新密码", 15, true));
            card.Children.Add(again);
            var mismatch = Caption("");
            card.Children.Add(mismatch);
            submitButton = Button("确认修改密码", async () =>
            {
                if (preview) return;
                // The password is read before the request and sent together with the step-1 code.
                var candidate = password.Password;
                try
                {
                    await api.Request("/api/user/account-security", "POST",
                        new { action = "CHANGE_PASSWORD", code, password = candidate },
                        lifetime.Token);
                    complete = true; code = ""; Render();
                }
                finally { password.Clear(); again.Clear(); }
            }, true);
            // Stays disabled until both boxes are non-empty and equal.
            submitButton.IsEnabled = false;
            card.Children.Add(submitButton);

            password.PasswordChanged += (_, _) =>
                submitButton.IsEnabled = password.Password.Length > 0 && password.Password == again.Password;
            again.PasswordChanged += (_, _) =>
                submitButton.IsEnabled = password.Password.Length > 0 && password.Password == again.Password;

            card.Children.Add(Button("返回填写验证码", () =>
            {
                // Only the passwords are cleared; code keeps its value, so step 1 shows the code
                // again.
                password.Clear(); again.Clear();
                step = 1; Render();
                return Task.CompletedTask;
            }, false));
        }

        // Must be set before the first Render, which returns immediately while inactive.
        active = true;
        Render();
    }

}
