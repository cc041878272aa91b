using System.Windows;
using System.Windows.Threading;

namespace Obrenix.Gui;

/// <summary>The window's start and the state its partial files share.</summary>
public partial class MainWindow : Window
{
    /// <summary>The update feed CheckUpdates_Click reads, on the site IsOurSite accepts.</summary>
    private const string UpdateFeed = "https://archiver.example/update.json";

    private int _licenseState, _premiumState;
    private string _machineId = "", _premiumText = "";
    private LicensePanel? _licensePanel;

    private bool _busy;
    /// <summary>Read by the core's progress thread.</summary>
    private volatile bool _cancel;
    private DateTime _started;
    private string _progressLabel = "";
    /// <summary>Open unless a backup question holds the job.</summary>
    private readonly ManualResetEventSlim _pauseGate = new(true);
    private readonly HashSet<string> _queueLogged = [];
    /// <summary>Kept for as long as the core may call it.</summary>
    private readonly Native.QueueCallback _queueCallback;

    private string _compressOutDir = "";
    private bool _keepCompressOutDir;
    private DispatcherTimer? _mcpTimer;
    private bool _mcpPolling;
    private bool _syncingFormat, _syncingSkipLocked, _syncingResilient, _signBoxFilling;

    private string _browserArchive = "";
    private ArchiveNode? _browserRoot, _browserNode;

    private bool _backupRunning, _copyPhase, _cancelAll;
    private string _backupCurrent = "";
    private int _copyQueued;
    /// <summary>Read by the running copies to the destination.</summary>
    private volatile bool CancelCopies;

    // The splits written back when a tab was never shown: the XAML's own proportions.
    private double _storedSplit = 0.25, _storedTreeSplit = 1.0 / 3, _storedBackupSplit = 0.5;

    public MainWindow()
    {
        InitializeComponent();
        _queueCallback = OnQueueWait;
        Native.mc_set_queue_callback(_queueCallback, IntPtr.Zero);
        LoadGuiSettings();
        RefreshLicense();
        RefreshSignBox();
        InitMcpTab();
        // The Licence tab builds its panel when it is first shown, as the Licence... button does.
        Tabs.SelectionChanged += (_, _) => { if (Tabs.SelectedItem == LicenseTab) CreateLicensePanel(); };
        UpdateTitle();
        // The Explorer verbs (/c, /x, /backup and the rest) follow the program's path.
        Loaded += async (_, _) => await HandleCommandLine(Environment.GetCommandLineArgs().Skip(1).ToArray());
    }
}
