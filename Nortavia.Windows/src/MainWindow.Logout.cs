/*
 * Signs the user out after confirmation, ending the guard before the server logout, then resetting
 * cached account, route and diagnostic state and returning to the login view.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;

namespace Nortavia.Windows;
public partial class MainWindow
{
    /// <summary>
    /// Returns an empty string when no catalogue is loaded or the section is missing.
    /// </summary>
    private string Bootstrap(string section, string key) => catalogue is not null && catalogue.Bootstrap.TryGetProperty(section, out var value) ? PropertyText(value, key) : "";

    private async Task LogoutCurrentAccount()
    {
        if (preview || !Confirm("退出账户", "确定退出？当前 VPN 将断开。")) return;
        await EndGuard();
        // An HTTP failure is absorbed only when not cancelled and the session is already gone; it
        // is then reported in place of the sign-out notice, and the cached state is still reset.
        var confirmed = true;
        try { await api.Logout(lifetime.Token); }
        catch (HttpRequestException error) when (!lifetime.IsCancellationRequested && !api.HasSession)
        {
            Error(error, "已清除本机登录，未能确认服务器注销。");
            confirmed = false;
        }
        Clear();
        collapsedRouteGroups.Clear();
        catalogue = null; selected = null; usage = null; diagnosticDraft = null; diagnosticReceipt = null;
        LoginView.Visibility = Visibility.Visible; MainView.Visibility = Navigation.Visibility = Visibility.Collapsed;
        if (confirmed) Notice.Text = "已退出当前账户。";
    }
}
