using DiskLens.Core.Updates;
using DiskLens.App.Services;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;

namespace DiskLens.App;

public partial class UpdateAvailableWindow
{
    private readonly UpdateCheckCoordinator _coordinator;
    private readonly ReleaseManifest _release;
    private bool _isClosed;

    public UpdateAvailableWindow(ReleaseManifest release, UpdateCheckCoordinator coordinator)
    {
        InitializeComponent();
        DiskLens.App.Localization.WindowLanguage.Attach(this);
        _release = release;
        _coordinator = coordinator;
        // Bound the height to the current monitor's work area so the action
        // buttons can never hide behind the taskbar once the window centers
        // itself on its owner.
        MaxHeight = Math.Max(350, SystemParameters.WorkArea.Height - 56);

        VersionSummary.Text = $"{coordinator.CurrentVersionText}  →  {release.VersionText}";
        ReleaseDate.Text = DiskLens.App.Localization.L.F($"发布于 {release.PublishedAt:yyyy-MM-dd}");
        RefreshReleaseNotes();
        DiskLens.App.Localization.WindowLanguage.Register(this, () => OnLanguageChanged(this, new PropertyChangedEventArgs(nameof(Language))));
        Loaded += (_, _) => OpenDownloadPageButton.Focus();
        // Read by Ignore_OnClick after its await.
        Closed += (_, _) => _isClosed = true;
    }

    private void OnLanguageChanged(object sender, PropertyChangedEventArgs e)
    {
        RefreshReleaseNotes();
        ReleaseDate.Text = DiskLens.App.Localization.L.F($"发布于 {_release.PublishedAt:yyyy-MM-dd}");
        // Re-translates whatever error is currently shown so it follows the new language.
        ActionError.Text = DiskLens.App.Localization.L.T(ActionError.Text);
    }

    private void RefreshReleaseNotes()
    {
        // Notes authored in Chinese are unchanged; a release with an empty English set
        // shows one honest line rather than mixing languages.
        ReleaseNotes.ItemsSource = DiskLens.App.Localization.L.IsEnglish
            ? _release.NotesEn.Count > 0 ? _release.NotesEn : new[] { "English release notes are unavailable for this older release. Visit the download page for details." }
            : _release.Notes;
    }

    private void Dismiss_OnClick(object sender, RoutedEventArgs e) => Close();

    private async void Ignore_OnClick(object sender, RoutedEventArgs e)
    {
        // Disabled until the save finishes so a second click cannot start another ignore request;
        // it is re-enabled only when saving fails.
        IgnoreUpdateButton.IsEnabled = false;
        // ConfigureAwait(true) resumes on the UI thread, which the control updates below require.
        var stored = await _coordinator.IgnoreAsync(_release).ConfigureAwait(true);
        // The window may have been closed while the ignore record was being saved; stop here so a
        // closed window is neither closed again nor updated.
        if (_isClosed)
        {
            return;
        }

        if (stored)
        {
            Close();
            return;
        }

        ActionError.Text = DiskLens.App.Localization.L.T("未能保存忽略记录，请重试；也可以暂时关闭。");
        ActionError.Visibility = Visibility.Visible;
        IgnoreUpdateButton.IsEnabled = true;
    }

    private void Download_OnClick(object sender, RoutedEventArgs e)
    {
        // WHY ignored result: DiskLens never silently replaces its own binary; the user
        // downloads and installs the new version from the same trusted web entrance.
        try
        {
            _ = Process.Start(new ProcessStartInfo(ReleaseManifest.OfficialDownloadPage.AbsoluteUri)
            {
                UseShellExecute = true,
            });
            // Closes only after the browser launch succeeds; on failure the window stays open with
            // the error shown.
            Close();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            ActionError.Text = DiskLens.App.Localization.L.T("无法打开默认浏览器，请手动访问 https://downloads.example/。");
            ActionError.Visibility = Visibility.Visible;
        }
    }
}
