/*
 * Holds the main window's shared state and its startup sequence. The constructor builds the login
 * form, picks storage (a separate folder in preview), creates the API client and loads preferences
 * before wiring theme and events. LoadedWindow then sizes the window and starts the tray, the
 * startup registration and the refresh timer. When a session exists, it restores the cached route
 * snapshot and resyncs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Its token is passed to API calls and rule downloads.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Measured latency in milliseconds by node id, read when route rows are built.
    /// </summary>
    private readonly Dictionary<string, double> latencies = [];
    private readonly Dictionary<int, double> scroll = [];
    private Nortavia.Core.GuardCapture guardCapture = Nortavia.Core.GuardCapture.Default;
    /// <summary>
    /// Keys of the route groups the user collapsed, compared ordinally; cleared on logout.
    /// </summary>
    private readonly HashSet<string> collapsedRouteGroups = new(StringComparer.Ordinal);
    private readonly TunnelBroker broker = new();
    private string search = ""; private string connectionTraceId = ""; private int notificationPage = 1;
    private int temporaryQuantity = 1; private string temporaryRegion = "ANY";
    private readonly SemaphoreSlim temporarySwitch = new(1); private readonly object processUsageGate = new(); private readonly List<(ProcessUsage.ProcessTrafficDelta Delta, decimal Multiplier, string Account)> processUsagePending = []; private string processUsageError = "";
    private Task processUsageFlush = Task.CompletedTask;
    private Nortavia.Core.StartupConnection startupConnection = new(false);
    private readonly Dictionary<ConnectionPhase, System.Drawing.Icon> stateIcons = [];
    /// <summary>
    /// A custom caption 54 pixels high with a 6-pixel resize border, no glass frame and no system
    /// caption buttons.
    /// </summary>
    private readonly System.Windows.Shell.WindowChrome captionChrome = new()
    {
        CaptionHeight = 54,
        ResizeBorderThickness = new Thickness(6),
        GlassFrameThickness = new Thickness(0),
        CornerRadius = new CornerRadius(0),
        UseAeroCaptionButtons = false
    };
    public MainWindow() : this(false, null, null) { }
    internal MainWindow(bool preview, string? output, LocalStorage? isolatedStorage = null)
    {
        this.preview = preview;
        closeToTray = !preview;
        InitializeComponent();
        InitializeCaption();
        LoginBrand.Child = DogMark(52);
        LoginHeader.Child = Header("ALWAYS BY YOUR SIDE", "走得再远，\n安心相随。", "登录已有账户，开启你的网络守护。");
        LoginButton.Content = Row(new TextBlock { Text = "登录并继续", Foreground = System.Windows.Media.Brushes.White, FontSize = 17, FontWeight = FontWeights.SemiBold }, Icon("arrow", 22, "White"));
        LoginButton.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        Email.TextChanged += (_, _) => { loginSyncPending = false; UpdateLoginAvailability(); };
        Password.PasswordChanged += (_, _) => UpdateLoginAvailability();
        UpdateLoginAvailability();
        // Injected storage wins; otherwise preview uses its own folder under local app data, and a
        // normal run passes null.
        storage = isolatedStorage ?? new LocalStorage(preview ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NortaVia", "Native", "Preview567") : null);
        // api and preferences both read from storage, so storage must be assigned first.
        api = new(storage);
        preferences = storage.Preferences();
        guardCapture = preferences.Capture;
        temporaryRegion = preferences.TemporaryRegion;
        ApplyTheme();
        Page.SizeChanged += (_, _) => AlignNavigation();
        PageScroll.SizeChanged += (_, _) => AlignNavigation();
        PageScroll.ScrollChanged += (_, _) => AlignNavigation();
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += SystemThemeChanged;
        refresh.Tick += RefreshTick;
    }
    private async void LoadedWindow(object sender, RoutedEventArgs e)
    {
        if (!preview)
        {
            var area = SystemParameters.WorkArea;
            // Shrinks but never grows the window to fit the work area less 48, and never below the
            // minimum. For example, a 728-high area with Height 800 and MinHeight 600 gives
            // min(800, max(600, 680)) = 680.
            Width = Math.Min(Width, Math.Max(MinWidth, area.Width - 48));
            Height = Math.Min(Height, Math.Max(MinHeight, area.Height - 48));
        }
        ArrangeLogin();
        LoginView.SizeChanged += (_, _) => ArrangeLogin();
        LoginView.ScrollChanged += (_, value) => { if (value.ViewportWidthChange != 0 || value.ViewportHeightChange != 0) ArrangeLogin(); };
        InitializeTray();
        startupConnection = new(preferences.AutoConnect);
        NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
        // A failure to apply the startup setting is shown in Notice and does not stop loading.
        try { WindowsStartup.Apply(preferences.StartWithWindows); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or SecurityException)
        { Notice.Text = "开机启动设置未能同步，请在系统设置中重试。"; }
        refresh.Start();
        try
        {
            // Without a saved session, nothing is fetched.
            if (!api.HasSession) return;
            var snapshot = storage.Secret("snapshot");
            if (snapshot is not null)
            {
                // Clone keeps the elements usable after the JsonDocument is disposed; any parse or
                // shape error discards the snapshot.
                try { using var parsed = JsonDocument.Parse(snapshot); catalogue = new(parsed.RootElement.GetProperty("bootstrap").Clone(), parsed.RootElement.GetProperty("profile").Clone(), Node.Parse(parsed.RootElement.GetProperty("profile"))); SetCatalogue(); }
                catch (Exception error) when (error is JsonException or InvalidDataException or InvalidOperationException or KeyNotFoundException or FormatException or ArgumentException or OverflowException) { catalogue = null; }
            }
            // With no usable cache, a full post-login sync runs; otherwise Sync refreshes the
            // restored catalogue.
            if (catalogue is null) await SyncAfterLogin(); else await Sync();
            // If auto-connect is waiting and lastSync is still default after syncing, the
            // catalogue fetch is retried.
            if (startupConnection.Pending && api.HasSession && lastSync == default) RetryStartupCatalogue();
        }
        catch (Exception error) { Error(error); }
    }
}
