/*
 * Builds the account security menu: password change and login e-mail change, both through the
 * multi-step SecurityForm driven by e-mailed verification codes, and signing out other devices,
 * which revokes every other account session on the server while keeping this one.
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
}
