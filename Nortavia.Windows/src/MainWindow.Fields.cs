/*
 * Declares the window state that every partial part of MainWindow shares: storage and API clients,
 * saved preferences, the connection phase and its cancellation, the catalogue and selected node,
 * page lifecycle hooks, diagnostic journal state, temporary proxy lease data and tray objects. The
 * other partial files read and write these fields directly rather than passing values around. That
 * lets a page builder, a DispatcherTimer tick and an async button handler all see the same phase,
 * pending task or page epoch. It also holds references to named elements of the window's control tree
 * and imports the Win32 and DWM calls used by the custom caption bar.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.ConstrainedExecution;
using System.Runtime;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Nortavia.Core;

namespace Nortavia.Windows;

public partial class MainWindow : Window
{
    private readonly LocalStorage storage;
    private readonly ControlApi api;
    private ClientPreferences preferences;
    private ControlApi.Catalogue? catalogue;
    private Node? selected;
    /// <summary>
    /// The window starts Disconnected; TunnelRequested and the mode switches read this value to decide
    /// whether a tunnel is wanted and which toggles are enabled.
    /// </summary>
    private ConnectionPhase phase = ConnectionPhase.Disconnected;
    private bool editingAccountSecurity;
    /// <summary>
    /// The current connection attempt's cancellation; each ConnectAsync replaces it.
    /// </summary>
    private CancellationTokenSource? connection;
    /// <summary>
    /// Last reported tunnel status; the progress panel shows a label for its Stage.
    /// </summary>
    private TunnelStatus? runtime;
    private int tab;
    private bool busy;
    private bool closing;
    private bool updateBusy;
    private bool updateDialog;
    private bool favoritesOnly;
    private ActiveAttempt? activeAttempt;
    private RecoveryOrigin? recoveryOrigin;
    private long catalogueSync;
    private DateTimeOffset lastSync;
    private DateTimeOffset lastUpdateCheck;
    private UsageSnapshot? usage;
    private bool loginSyncPending;
    private bool retryLoginSync;
    /// <summary>
    /// When true, the security flows skip network requests and fill their fields locally.
    /// </summary>
    private readonly bool preview;
    private bool timedRefreshRunning;
    private long lastAutomaticRefresh;
    private bool diagnosticVisible;
    private Action? leavePage;
    /// <summary>
    /// Page timers stop themselves once IsCurrentPage no longer accepts the epoch they captured;
    /// leavePage runs the page's own teardown.
    /// </summary>
    private DispatcherTimer? pageTimer;
    private long pageEpoch;
    /// <summary>
    /// Used by GuardCheckProblem as the message when the tunnel status names no known failure.
    /// </summary>
    private string? guardNotice;
    private long diagnosticRevision;
    private DesktopProxySession? diagnosticProxy;
    private bool stoppingConnection;
    private Task? stopConnectionTask;
    private bool closeReady;
    private Func<Node, Task>? selectActiveExit;
    private Node? manualSwitchTarget;
    private Task? modeConnection;
    private bool changingMode;
    /// <summary>
    /// While non-null, the progress panel shows rule preparation instead of the runtime stage.
    /// </summary>
    private RulePreparationProgress? ruleProgress;
    private DateTimeOffset? connectionStarted;
    private DateTimeOffset ruleProgressAt;
    private Action? refreshConnectionProgress;
    /// <summary>
    /// Cached journal and the owner digest it was opened for; ConnectionLog replaces both when the
    /// owner changes.
    /// </summary>
    private ConnectionJournal? connectionJournal;
    private string? connectionJournalOwner;
    private DiagnosticDraft? diagnosticDraft;
    private DiagnosticReceipt? diagnosticReceipt;
    /// <summary>
    /// The connection check page's helper, made when its checklist is built; the log section of
    /// later renders of the same page goes through it too.
    /// </summary>
    private DiagnosticPage? diagnosticPage;
    private int diagnosticLogStart;
    private string diagnosticPageOwner = "";
    private DateTimeOffset processUsageLastFlush;
    private int processUsagePeriod = 1;
    private int processUsageOffset;
    private bool processUsageVisible;
    /// <summary>
    /// Path relative to the API base used for temporary proxy requests.
    /// </summary>
    private const string TemporaryApi = "/api/client/v1/temporary-proxies";
    private Node? temporaryParent;
    private Node? temporaryNode;
    private string? temporaryLease;
    private string temporaryExitLabel = "";
    private DateTimeOffset temporaryEnd;
    private long catalogRequest;
    private bool temporaryWorking;
    private bool? loginWide;
    private bool temporaryPageVisible;
    private Button? guardButton;
    private StackPanel? visibleRouteList;
    private System.Windows.Forms.NotifyIcon? trayIcon;
    private System.Drawing.Icon? trayImage;
    private bool exitRequested;
    private bool sessionEnding;
    private bool closeToTray;
    private System.Windows.Forms.ToolStripMenuItem? trayState;
    private bool freeExpanded;
    private bool rewardsExpanded;
    private HwndSource? captionSource;
    private bool captionMaxPressed;

    internal Border WindowFrame;
    internal Grid CaptionBar;
    internal StackPanel CaptionBrand;
    internal Border CaptionLogo;
    internal Button CaptionMinimize;
    internal Button CaptionMaximize;
    internal Button CaptionClose;
    internal Grid LayoutRoot;
    internal ScrollViewer LoginView;
    internal Grid LoginLayout;
    internal StackPanel LoginIntro;
    internal Border LoginBrand;
    internal Border LoginHeader;
    internal StackPanel LoginForm;
    internal Border LoginCard;
    internal TextBox Email;
    internal PasswordBox Password;
    internal Button LoginButton;
    internal Grid MainView;
    internal ScrollViewer PageScroll;
    internal StackPanel Page;
    internal Border Navigation;
    internal TextBlock Notice;

    /// <summary>
    /// Native imports for the custom caption: window and monitor geometry, DWM window attributes
    /// and mouse tracking.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr window, out CaptionRect rect);
    [DllImport("user32.dll")]
    private static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)]
    private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorDetails info);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
    [DllImport("user32.dll")]
    private static extern bool TrackMouseEvent(ref CaptionTracking tracking);
}
