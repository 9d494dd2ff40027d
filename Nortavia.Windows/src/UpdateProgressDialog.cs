/*
 * Shows download, verification and install-preparation progress with one button that cancels while
 * running and closes afterwards. Flags gate the flow: acceptProgress drops late Report calls,
 * cancellable permits a single cancel, running blocks closing, and allowClose lets CloseForInstall
 * bypass that block.
 */
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using Nortavia.Core;
namespace Nortavia.Windows;
/// <summary>Cancellable update progress.</summary>
public sealed class UpdateProgressDialog : CardOverlay {
private readonly TextBlock stage = new(); private readonly TextBlock amount = new(), speed = new();
private readonly ProgressBar bar = new(); private readonly Button action; private bool running, cancellable, acceptProgress, allowClose;
public event Action CancelRequested;
/// <summary>
/// Opens in the running state: the bar waits indeterminately for the first report, and the one
/// button cancels. installer tells whether the package is started by the client or unpacked by hand.
/// </summary>
public UpdateProgressDialog(string version, bool installer) : base("更新") {
Heading($"正在更新到 {version}", installer ? "下载并校验后，客户端会结束当前连接并启动安装程序。" : "下载并校验后，需要手动解压更新包完成安装。");
stage.Text = "正在连接更新服务…"; stage.FontSize = 15; stage.FontWeight = System.Windows.FontWeights.SemiBold; stage.TextWrapping = System.Windows.TextWrapping.Wrap;
bar.Height = 6; bar.Maximum = 100; bar.IsIndeterminate = true; bar.Margin = new System.Windows.Thickness(0, 12, 0, 10);
bar.SetResourceReference(StyleProperty, "UpdateProgress"); bar.SetResourceReference(ForegroundProperty, "Accent"); bar.SetResourceReference(BackgroundProperty, "AccentTint");
foreach (var text in new[] { amount, speed }) { text.FontSize = 13; text.TextWrapping = System.Windows.TextWrapping.Wrap; text.SetResourceReference(TextBlock.ForegroundProperty, "Muted"); }
action = Action("取消更新", false, CancelOrClose); action.Margin = new System.Windows.Thickness(0, 18, 0, 0);
Body.Children.Add(stage); Body.Children.Add(bar); Body.Children.Add(amount); Body.Children.Add(speed); Body.Children.Add(action);
running = cancellable = acceptProgress = true;
PreviewKeyDown += HandleKeyDown;
}
/// <summary>
/// Only Downloading shows a determinate bar: 5 MB of 20 MB gives 25%, and a zero Total shows 0
/// instead of dividing.
/// </summary>
public void Report(UpdateDownloadProgress p) { if (!acceptProgress) return; bar.IsIndeterminate = p.Stage != UpdateDownloadStage.Downloading; if (p.Stage == UpdateDownloadStage.Downloading) { bar.Value = p.Total > 0 ? 100.0 * p.Received / p.Total : 0; stage.Text = $"正在下载更新 {bar.Value:F0}%"; amount.Text = Size(p.Received)+" / "+Size(p.Total); speed.Text = p.BytesPerSecond > 0 ? Size(p.BytesPerSecond)+"/s" : "正在估算速度…"; } else if (p.Stage == UpdateDownloadStage.Verifying) { stage.Text = "正在校验更新包…"; amount.Text = Size(p.Total)+" 已下载"; speed.Text = "正在检查更新包是否完整，请稍候。"; } else if (p.Stage == UpdateDownloadStage.Ready) { stage.Text = "校验已通过"; speed.Text = "正在准备更新…"; } }
public void PreparingInstall() { acceptProgress = cancellable = false; action.IsEnabled = false; action.Content = "正在准备更新"; stage.Text = "校验已通过，正在准备更新…"; speed.Text = "正在结束当前连接，随后重新打开新版。"; bar.IsIndeterminate = true; }
public void Finish(string title, string detail) { running = acceptProgress = false; bar.IsIndeterminate = false; bar.Value = 0; stage.Text = title; amount.Text = detail; speed.Text = "当前版本仍可继续使用。"; action.Content = "关闭"; action.IsEnabled = true; }
public void InstalledPackageReady() { Finish("更新包已下载并校验","请将此更新包解压到原目录完成更新。"); speed.Text=""; bar.Value=100; }
public void CloseForInstall() { allowClose = true; Close(); }
/// <summary>
/// Cancel is one-shot: the flags are cleared before CancelRequested fires, so repeated presses and
/// later progress are ignored.
/// </summary>
private void CancelOrClose(){ if(!running){Close();return;} if(!cancellable)return; cancellable=acceptProgress=false; action.IsEnabled=false; action.Content="正在取消…"; stage.Text="正在取消更新…"; CancelRequested?.Invoke(); }
/// <summary>
/// Closing while running becomes a cancel request unless CloseForInstall allowed it.
/// </summary>
protected override void OnClosing(System.ComponentModel.CancelEventArgs e){ if(running&&!allowClose){e.Cancel=true;CancelOrClose();} base.OnClosing(e); }
/// <summary>
/// Binary units: 1,572,864 bytes shows "1.5 MB", 2,048 shows "2 KB", smaller values plain bytes.
/// </summary>
private static string Size(double n)=>n>=1u<<20?$"{n/(1u<<20):F1} MB":n>=1u<<10?$"{n/(1u<<10):F0} KB":$"{n:F0} B";
private void HandleKeyDown(object c,KeyEventArgs e){if(e.Key==Key.Escape){e.Handled=true;CancelOrClose();}}
}
