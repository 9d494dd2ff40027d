/*
 * Builds the account security pages: a menu offering password change, login e-mail change and
 * signing out other devices, plus a multi-step form driven by e-mailed verification codes.
 * SecurityForm keeps its whole progress in local variables captured by the nested Show and
 * SendCode functions. Each server response or timer tick changes those variables and calls Show
 * again, which rebuilds the page from scratch. The current step picks both the endpoint and the
 * request body, and a value returned by one step, such as the reset token, is carried into the
 * next request. A final success deletes stored connections, resets cached proxy credentials and
 * clears the session.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow
{
    /// <summary>
    /// The two entry actions only rebuild the page through SecurityForm and finish synchronously;
    /// only the sign-out button talks to the server.
    /// </summary>
    private void SecurityPage()
    {
        Back("账户安全");
        Heading("ACCOUNT SECURITY", "安心，由你掌握。", Bootstrap("account", "email"));
        var main = Card();
        Entry(main, "lockrotation", "修改密码", () =>
        {
            SecurityForm(false);
            return Task.CompletedTask;
        }, true, "通过邮箱验证码设置新密码");
        Entry(main, "envelope", "更换登录邮箱", () =>
        {
            SecurityForm(true);
            return Task.CompletedTask;
        }, false, "验证原邮箱，再绑定新邮箱");
        var devices = Card("登录设备");
        devices.Children.Add(Caption("保留本机登录，退出其他设备的账户会话。此操作不会撤销 VPN 线路凭据。"));
        devices.Children.Add(Button("退出其他设备", async () =>
        {
            // Preview mode and a declined confirmation both return before any request, and the
            // revoke request sends an empty JSON object.
            if (preview) return;
            if (!Confirm("账户安全", "确认退出其他设备的登录会话？")) return;
            await api.Request("/api/user/sessions/revoke-others", "POST", new { }, lifetime.Token);
            Notice.Text = "请求已完成。";
        }, false));
    }

    /// <summary>
    /// previewStep is honoured only in preview mode; a real flow always begins at step 1, and the
    /// e-mail flow asks for a code as soon as the form opens.
    /// </summary>
    private void SecurityForm(bool email, int previewStep = 1)
    {
        // These locals live as long as the closures below, so their values survive every Show
        // rebuild of this one form instance.
        var step = preview ? previewStep : 1;
        var code = preview && step == 2 ? "123456" : "";
        var target = "";
        var sentEmail = "";
        var nextSend = DateTimeOffset.MinValue;
        var expires = DateTimeOffset.MinValue;
        var complete = false;
        var active = true;
        PasswordBox? password = null;
        PasswordBox? again = null;
        PasswordBox? resetCode = null;
        Show();
        if (email && !preview) _ = SendCode();

        void Show()
        {
            // Once complete is set, Show returns immediately, so the last built page stays on
            // screen and only Notice changes afterwards.
            if (!active || complete) return;
            Back(email ? "更换邮箱" : "修改密码", JournalArea.Account);
            Heading(
                email ? "EMAIL" : "PASSWORD",
                email
                    ? step == 1 ? "先验证当前邮箱。" : step == 2 ? "确认这个邮箱属于你。" : "输入新邮箱并完成绑定。"
                    : "两步验证后设置新密码。",
                email
                    ? step == 1 ? "修改为新的登录邮箱" : step == 2 ? target : "新邮箱验证码会发送到新邮箱。"
                    : step == 1 ? "修改登录密码" : "当前进度：2 / 3",
                email ? "mail" : "lock");
            var card = Card();
            Entry(card, "formtag", "① 验证", () => Task.CompletedTask, step == 1, step == 1 ? "填写后可进入下一步" : "已通过当前邮箱验证", focusVerificationError: true);
            // Worked example for the password flow: step 1 posts { emailCode } to
            // change-password/verify, stores the returned resetToken in target and moves to step
            // 2; step 2 posts { resetToken = target, newPassword } to complete-password-reset and
            // ends the session.
            Entry(card, email ? "envelope" : "lockrotation", email ? "② 确认" : "② 修改密码", () =>
            {
                // Step 1 reads the code typed into the first form; later steps read the reset-code
                // box built by Credentials.
                var verified = step == 1 ? code.Trim() : resetCode?.Password.Trim();
                var next = email
                    ? step == 1 ? "/api/user/change-email/verify" : "/api/user/confirm-email-change"
                    : step == 1 ? "/api/user/change-password/verify" : "/api/user/complete-password-reset";
                var body = email
                    ? step == 1 ? new { currentEmailCode = verified } : (object)new { resetToken = target, newPassword = password?.Password }
                    : step == 1 ? new { emailCode = verified } : (object)new { resetToken = target, newPassword = password?.Password };
                return RequestAccount(
                    next,
                    "POST",
                    body,
                    step == 1,
                    response =>
                    {
                        // target first takes resetToken; the e-mail flow then overwrites it with
                        // newEmail after step 1 or with email after step 2.
                        target = JsonText(response, "resetToken").Trim();
                        if (email) target = JsonText(response, step == 1 ? "newEmail" : "email").Trim();
                        // In the e-mail flow a step-2 response advances to step 3, and any other
                        // e-mail response takes the completion branch below.
                        if (email && step == 2) { step = 3; code = ""; }
                        else if (email)
                        {
                            // Saved connections and cached proxy credentials are dropped before
                            // the session is cleared, so the next login starts without reusing
                            // them; the new address is persisted to preferences.
                            storage.DeleteConnections();
                            OutboundProxy.ResetCredentialCache();
                            SessionCleared();
                            preferences.Email = target;
                            storage.Save(preferences);
                            complete = true;
                            Show();
                        }
                        else if (step == 1) { step = 2; code = ""; }
                        else
                        {
                            storage.DeleteConnections();
                            OutboundProxy.ResetCredentialCache();
                            SessionCleared();
                            complete = true;
                            Show();
                        }
                        // This message is set after every successful response, including the
                        // intermediate steps.
                        Notice.Text = "操作成功，请重新登录。";
                    },
                    focusVerificationError: step == 1);
            }, false, email && step == 3 ? "目标邮箱必须接收验证码。" : "当前进度：2 / 3", focusVerificationError: step == 2);
            Entry(card, "timer", email ? "③ 完成" : "③ 新密码", () => Task.CompletedTask, false, email ? "" : "当前进度：3 / 3");
            // Drops the last two children that the Entry calls added to the card; the credential
            // form is then inserted at index 3.
            card.Children.Remove(card.Children[card.Children.Count - 1]);
            card.Children.Remove(card.Children[card.Children.Count - 1]);
            // The credential form appears at e-mail step 3 and at password steps 2 and 3.
            if ((email && step == 3) || (!email && step != 1))
            {
                // Typing a code stores it and clears Notice's local visibility and text values, so
                // the style's defaults apply again.
                var form = Credentials(email, () => email ? code : "", value =>
                {
                    code = value;
                    Notice.ClearValue(UIElement.VisibilityProperty);
                    Notice.ClearValue(TextBlock.TextProperty);
                    Notice.Text = "";
                }, true);
                Field? emailField = null;
                if (email)
                {
                    // Relies on the layout Credentials builds: the e-mail form has the address
                    // field first, and the password form has reset code, new password and
                    // confirmation at children 0, 1 and 2.
                    emailField = ((form as StackPanel)?.Children[0] as Field)!;
                    emailField.Input.InputScope = new InputScope
                    {
                        Names = { new InputScopeName(InputScopeNameValue.EmailSmtpAddress) }
                    };
                    emailField.Input.Text = target;
                    // target follows the trimmed text, so the next SendCode and the confirm
                    // request both use whatever address was typed last.
                    emailField.Input.TextChanged += (_, _) => target = emailField.Input.Text.Trim();
                    card.Children.Insert(3, form);
                }
                else
                {
                    var fields = (form as StackPanel)!;
                    resetCode = ((fields.Children[0] as Field)!).Password;
                    password = ((fields.Children[1] as Field)!).Password;
                    again = ((fields.Children[2] as Field)!).Password;
                    card.Children.Insert(3, form);
                }
                if (preview)
                {
                    if (emailField != null) emailField.Input.Text = target;
                    if (password != null) { password.Password = "password123"; again!.Password = "password123"; }
                    if (resetCode != null) resetCode.Password = code;
                }
            }
            var send = Button("发送验证码", SendCode, false);
            send.Margin = new Thickness(17, 0, 17, 17);
            send.IsEnabled = DateTimeOffset.Now >= nextSend;
            // The accessible name announces the whole seconds left, rounded up: 90.2 seconds
            // remaining is read as 91.
            AutomationProperties.SetName(send, DateTimeOffset.Now < nextSend ? $"发送验证码，{(int)Math.Ceiling((nextSend - DateTimeOffset.Now).TotalSeconds)}秒后可重试" : "发送验证码");
            // SendCode always sets the cooldown to exactly five minutes, so this countdown runs
            // after every send and ticks once a second.
            if (nextSend > DateTimeOffset.Now && nextSend - DateTimeOffset.Now <= TimeSpan.FromMinutes(5))
            {
                // This local shadows the field, so the timer compares against the epoch of the
                // page it was created on and stops after navigation.
                var pageEpoch = this.pageEpoch;
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                timer.Tick += (sender, _) =>
                {
                    if (!IsCurrentPage(pageEpoch))
                    {
                        timer.Stop();
                        return;
                    }
                    var remaining = (int)Math.Ceiling((nextSend - DateTimeOffset.Now).TotalSeconds);
                    // At zero the page is rebuilt, and Show then enables the send button again.
                    if (remaining <= 0) { timer.Stop(); Show(); return; }
                    send.IsEnabled = false;
                    AutomationProperties.SetName(send, $"发送验证码，{remaining}秒后可重试");
                };
                timer.Start();
            }
            // The card's Border sits inside the page's control panel; BackCompletion is given the
            // element that was second from last in that panel.
            var controls = (StackPanel)((Border)card.Parent).Parent;
            controls.Children.Add(BackCompletion("添加验证码", controls.Children[controls.Children.Count - 2], (ButtonAutomationPeer peer) => peer.RaiseAutomationEvent(AutomationEvents.InvokePatternOnInvoked)));
            card = Card("提示");
            card.Children.Add(Caption("不要把验证码发给任何人。发送可能有几分钟延迟；如果没有收到，请检查垃圾邮件。"));
            // This button does nothing; its label only shows the remaining validity or that the
            // code has expired.
            card.Children.Add(Button(expires > DateTimeOffset.Now ? $"继续使用当前验证码（{LeadingTime(expires - DateTimeOffset.Now)}）" : "验证码已过期", () => Task.CompletedTask, false));
        }

        async Task SendCode()
        {
            // Rejects a resend during the cooldown before any validation or request is made.
            if (DateTimeOffset.Now < nextSend)
            {
                Notice.Text = "验证码已发送，请稍后再试。";
                return;
            }
            // Only the first e-mail step checks the address with InvalidEmail and moves focus to
            // the error.
            if (email && step == 1 && InvalidEmail("操作前请填写有效中国邮箱。"))
            {
                FocusVerificationError();
                return;
            }
            Notice.ClearValue(UIElement.VisibilityProperty);
            Notice.ClearValue(TextBlock.TextProperty);
            if (preview)
            {
                nextSend = DateTimeOffset.Now.AddMinutes(5);
                expires = DateTimeOffset.Now.AddMinutes(10);
                // Codes go to the account's current e-mail during steps 1 and 2 and to the new
                // address (target) at step 3.
                sentEmail = email && step < 3 ? Bootstrap("account", "email") : target;
                Notice.Text = $"验证码已发送至 {sentEmail}，10分钟内有效。";
                Show();
                return;
            }
            var operation = email ? "change-email" : "change-password";
            var path = email ? "/api/user/change-email/start" : "/api/user/change-password/start";
            // Only the e-mail flow after step 1 sends newEmail, taken from target.
            var body = email
                ? step == 1 ? (object)new { operation } : new { operation, newEmail = target }
                : new { operation };
            await RequestText(path, "POST", body, result =>
            {
                // The five-minute cooldown and ten-minute validity are tracked locally and
                // measured from when the response arrives.
                nextSend = DateTimeOffset.Now.AddMinutes(5);
                expires = DateTimeOffset.Now.AddMinutes(10);
                sentEmail = email && step < 3 ? Bootstrap("account", "email") : target;
                Notice.Text = $"验证码已发送至 {sentEmail}，10分钟内有效。";
                Show();
            });
        }
    }
}
