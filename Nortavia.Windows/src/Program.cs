/*
 * The program's start. "--proxy-recover" is the watcher the system proxy starts: it waits for the
 * proxy's owner and restores the user's settings once that owner is gone. "--tunnel <pipe> <pid>
 * <created> <sid>" is the elevated TUN helper, which TunnelWorker runs while this thread pumps
 * the power notifications. Without arguments the window opens, one per user and session; a second
 * launch only wakes the running copy. The objects of the start are disposed on this thread when
 * the application ends.
 */
using System.Windows;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0 && args[0] == "--proxy-recover")
        {
            WindowsSystemProxy.Recover(new LocalStorage(), wait: true);
            return 0;
        }
        if (args.Length > 0 && args[0] == "--tunnel")
        {
            // The helper is its own process, so it needs its own power notifications; their hidden
            // window is served by pumping this thread until the helper's run ends.
            using var helperPower = new PowerNotifications();
            var run = TunnelWorker.Run(args[1..]);
            var frame = new DispatcherFrame();
            run.ContinueWith(_ => frame.Continue = false, TaskScheduler.Default);
            Dispatcher.PushFrame(frame);
            return run.GetAwaiter().GetResult();
        }
        using var instance = new GuiInstance();
        if (!instance.Owned)
        {
            GuiInstance.ActivateExisting();
            return 0;
        }
        using var power = new PowerNotifications();
        var application = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        Theme.Apply(application.Resources, MainWindow.SystemDark());
        var window = new MainWindow();
        return application.Run(window);
    }
}
