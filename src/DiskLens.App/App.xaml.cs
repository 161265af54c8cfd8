/*
 * Starts the WPF application in one of two modes: when the command-line arguments mark a worker
 * invocation, it runs the file-operation worker and exits with its result code; otherwise it loads
 * settings and the API key, builds the services and opens the main window. A factory lambda passed
 * to ScanWorkspaceViewModel builds each MainWindowViewModel with a fresh AI analysis service. The
 * HTTP clients, the memory store and the shared-knowledge runtime are shared by every view model
 * it builds. After the window is shown, a startup update check runs, and OnExit disposes whatever
 * fields were created.
 */
using System.Net.Http;
using System.Windows;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.App.ViewModels;
using DiskLens.Core.Policies;
using DiskLens.Core.Scanning;
using DiskLens.Core.Ai;
using DiskLens.Core.Networking;
using DiskLens.Core.Updates;
using DiskLens.App.Localization;

namespace DiskLens.App;

public partial class App : global::System.Windows.Application
{
    private HttpClient? _openAiCompatibleHttpClient;
    private HttpClient? _ollamaHttpClient;
    private global::DiskLens.App.ViewModels.ScanWorkspaceViewModel? _workspace;
    private global::System.Net.Http.HttpClient? _updateHttpClient;
    private UpdateCheckCoordinator? _updateCoordinator;
    private SharedKnowledgeRuntime? _sharedKnowledge;
    protected override async void OnStartup(global::System.Windows.StartupEventArgs e)
    {
        if (global::DiskLens.App.Services.FileOperationWorker.IsWorkerInvocation(e.Args))
        {
            // Without an explicit shutdown mode, the application could close on its own while the
            // worker runs with no window open; the code passed to Shutdown becomes the process
            // exit code.
            ShutdownMode = global::System.Windows.ShutdownMode.OnExplicitShutdown;
            var code = await global::DiskLens.App.Services.FileOperationWorker.RunAsync(e.Args).ConfigureAwait(true);
            Shutdown(code);
            return;
        }
        base.OnStartup(e);
        var settingsStore = new AppSettingsStore();
        var secretStore = new AppSecretStore();
        var settings = await settingsStore.LoadAsync().ConfigureAwait(true);
        // The language is set before any view model or window is built, so their localized text
        // uses the saved choice.
        DiskLens.App.Localization.L.SetLanguage(settings.Language);
        string apiKey = await secretStore.LoadApiKeyAsync().ConfigureAwait(true);
        var folderPickerService = new DiskLens.App.Services.WindowsFolderPickerService();
        var deletionPolicyService = new DeletionPolicyService(new DiskLens.Core.Policies.WindowsLocationPolicy());
        var fileLocationService = new DiskLens.App.Services.ExplorerFileLocationService();
        var recycleBinService = new DiskLens.App.Services.RecycleBinService();
        var analysisMemoryStore = new AnalysisMemoryStore();
        _sharedKnowledge = new SharedKnowledgeRuntime(analysisMemoryStore);
        // Each AI provider's client gets a ten-minute timeout instead of HttpClient's default 100
        // seconds.
        _openAiCompatibleHttpClient = new global::System.Net.Http.HttpClient { Timeout = global::System.TimeSpan.FromMinutes(10) };
        _ollamaHttpClient = new global::System.Net.Http.HttpClient { Timeout = global::System.TimeSpan.FromMinutes(10) };
        // The lambda captures these locals, so it always uses these two client instances rather
        // than reading the fields when it runs.
        var openAiCompatibleHttpClient = _openAiCompatibleHttpClient;
        var ollamaHttpClient = _ollamaHttpClient;
        _workspace = new ScanWorkspaceViewModel(
            (taskSettings, taskApiKey) =>
            {
                var aiProviders = new DiskLens.Core.Ai.IAiProvider[]
                {
                    new DiskLens.Core.Ai.OpenAiCompatibleProvider(openAiCompatibleHttpClient),
                    new DiskLens.Core.Ai.OllamaAiProvider(ollamaHttpClient)
                };
                // The field is read when the factory runs; it was assigned above before the
                // workspace was constructed, so Pipeline is reached on a non-null runtime.
                var sharedRuntime = _sharedKnowledge;
                var aiAnalysisService = new DiskLens.Core.Ai.AiAnalysisService(
                    aiProviders,
                    new AiCandidateBuilder(new DiskLens.Core.Policies.WindowsLocationPolicy()),
                    new AiBatchPlanner(),
                    analysisMemoryStore: analysisMemoryStore,
                    sharedKnowledge: sharedRuntime.Pipeline);
                return new MainWindowViewModel(
                    new DirectoryScanner(),
                    folderPickerService,
                    deletionPolicyService,
                    fileLocationService,
                    recycleBinService,
                    aiAnalysisService,
                    settingsStore,
                    secretStore,
                    taskSettings,
                    taskApiKey)
                {
                    SharedRuntime = sharedRuntime
                };
            },
            settings,
            apiKey,
            settingsStore,
            secretStore,
            null);
        // With auto-redirect off, a redirect response reaches ReleaseFeedClient as is instead of
        // being followed.
        _updateHttpClient = new global::System.Net.Http.HttpClient(new global::System.Net.Http.HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        _updateCoordinator = new UpdateCheckCoordinator(
            new ReleaseFeedClient(_updateHttpClient),
            new UpdatePreferenceStore(AppDataDirectory.GetPath()),
            typeof(App).Assembly.GetName().Version ?? new global::System.Version(1, 1, 0));
        var window = new MainWindow
        {
            DataContext = _workspace.ActiveViewModel,
            UpdateCoordinator = _updateCoordinator,
            SharedRuntime = _sharedKnowledge
        };
        _updateCoordinator.UpdateAvailable += (_, release) =>
        {
            // The modal update dialog is shown only while the main window is visible, and that
            // window owns it.
            if (window.IsVisible)
            {
                new UpdateAvailableWindow(release, _updateCoordinator)
                {
                    Owner = window
                }.ShowDialog();
            }
        };
        window.Closed += (_, _) => _updateCoordinator.Dispose();
        MainWindow = window;
        window.Show();
        // Awaited after Show, so the window appears before the check finishes.
        await _updateCoordinator.CheckAtStartupAsync().ConfigureAwait(true);
    }
    protected override void OnExit(global::System.Windows.ExitEventArgs e)
    {
        // Null-conditional calls cover worker mode, which returns before any of these fields are
        // assigned.
        _workspace?.Dispose();
        _updateCoordinator?.Dispose();
        _updateHttpClient?.Dispose();
        _openAiCompatibleHttpClient?.Dispose();
        _ollamaHttpClient?.Dispose();
        _sharedKnowledge?.Dispose();
        base.OnExit(e);
    }
}
