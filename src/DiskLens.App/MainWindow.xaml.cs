/*
 * Keeps the main window's visuals in step with whichever MainWindowViewModel is the DataContext;
 * that context is swapped whenever the scan workspace reports a new ActiveViewModel.
 * ViewModel_OnPropertyChanged is the hub: it routes changes to overlay fade timers, the modal
 * backdrop, saving and restoring focus around modals and the explorer guide, theme dictionaries
 * and the guide's cut-out mask. Window_OnPreviewKeyDown keeps focus inside the guide or an open
 * modal, handles Ctrl tab shortcuts and closes one overlay per Escape. A version counter and
 * per-overlay timers let a newer transition make older animation callbacks do nothing. Further
 * handlers cover announcements polling, shared-knowledge offers, update checks, a hash-checked
 * support image and cleanup refreshes sent to every tab.
 */
using Microsoft.Win32;
using DiskLens.Core.Visualization;
using DiskLens.App.Localization;
using System.Buffers;
using System.ComponentModel;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DiskLens.Core.Models;
using DiskLens.Core.Networking;
using DiskLens.Core.Updates;
using DiskLens.App.Controls;
using DiskLens.App.Models;
using DiskLens.App.Services;
using DiskLens.App.Services.SharedKnowledge;
using DiskLens.App.ViewModels;

namespace DiskLens.App;

public partial class MainWindow : Window
{
    private const double FocusToggleTopMargin = 8;
    private const double TaskTabStripHeight = 44;
    /// <summary>
    /// Used as the gap between the window and the work-area edges when sizing the window (counted
    /// twice for the minimum size, once for the maximum). It is also the location picker's margin
    /// during the guide.
    /// </summary>
    private const double WorkAreaMargin = 24;
    /// <summary>
    /// Floors for the minimum window size. ConfigureInitialWindowBounds only lowers
    /// MinWidth/MinHeight toward these when the work area is too small.
    /// </summary>
    private const double MinimumUsableWidth = 920;
    private const double MinimumUsableHeight = 560;
    /// <summary>
    /// Enter duration for panel slide/scale and the modal backdrop fade-in. The overlay's own
    /// opacity fade-in uses a fixed 170 ms instead.
    /// </summary>
    private static readonly TimeSpan OverlayEnterDuration = TimeSpan.FromMilliseconds(210);
    /// <summary>
    /// Exit duration both for the fade-out animations and for the timers that collapse an overlay
    /// or the backdrop once the fade is done.
    /// </summary>
    private static readonly TimeSpan OverlayExitDuration = TimeSpan.FromMilliseconds(170);
    /// <summary>
    /// Shared by the chrome opacity fades and the focus toggle's margin slide in and out of focus
    /// mode.
    /// </summary>
    private static readonly TimeSpan FocusTransitionDuration = TimeSpan.FromMilliseconds(240);
    /// <summary>
    /// The treemap fades out faster than it fades back in, so the layout swap between the two
    /// phases is brief.
    /// </summary>
    private static readonly TimeSpan TreemapLayoutFadeOutDuration = TimeSpan.FromMilliseconds(110);
    private static readonly TimeSpan TreemapLayoutFadeInDuration = TimeSpan.FromMilliseconds(190);
    /// <summary>
    /// The single view model whose PropertyChanged this window is subscribed to. It is kept so the
    /// handler can be removed when the context changes or the window closes.
    /// </summary>
    private INotifyPropertyChanged? _trackedViewModel;
    /// <summary>
    /// Normalized id of the theme dictionary that is currently merged. ApplyTheme returns early
    /// when asked for the same id again.
    /// </summary>
    private string? _appliedThemeId;
    /// <summary>
    /// Holds at most one pending exit timer per overlay that is fading out. While any entry exists
    /// the exit shield blocks input. A tick only acts if its timer is still the one stored here.
    /// </summary>
    private readonly Dictionary<FrameworkElement, DispatcherTimer> _overlayExitTimers = new();
    /// <summary>
    /// The last requested open state of each overlay. An exit timer reads it before collapsing, and
    /// turning motion off uses it to snap overlays to their final state. A missing entry counts as
    /// closed.
    /// </summary>
    private readonly Dictionary<FrameworkElement, bool> _overlayDesiredVisibility = new();
    /// <summary>
    /// Non-null only while the modal backdrop is fading out. UpdateOverlayExitShield counts it as a
    /// pending exit.
    /// </summary>
    private DispatcherTimer? _modalBackdropExitTimer;
    /// <summary>
    /// True from the start of a focus-mode transition until its last animation part completes.
    /// While true, resize events skip ApplyFocusLayout so they do not fight the animated layout
    /// swap.
    /// </summary>
    private bool _isApplyingFocusTransition;
    /// <summary>
    /// Incremented by every UpdateFocusModeVisuals call. Completion callbacks compare their
    /// captured value with it, so callbacks from an interrupted transition do nothing.
    /// </summary>
    private int _focusTransitionVersion;
    /// <summary>
    /// Last guide step and motion flag for which the focus-ring pulse was started. The values -1
    /// and null force the pulse to restart on the next valid layout.
    /// </summary>
    private int _lastExplorerGuideStep = -1;
    private bool? _lastExplorerGuideMotionEnabled;
    /// <summary>
    /// Focus captured when a guide session starts and restored when the guide closes.
    /// _isRestoringGuideFocus stops RestoreFocus's own focus moves from starting a new capture.
    /// </summary>
    private IInputElement? _focusBeforeExplorerGuide;
    private bool _isExplorerGuideFocusSession;
    private bool _isRestoringGuideFocus;
    /// <summary>
    /// Focus before the first modal opened, and the panel currently treated as the active modal.
    /// Moving from one modal to another keeps the first saved focus.
    /// </summary>
    private IInputElement? _focusBeforeModal;
    private FrameworkElement? _activeModalPanel;
    /// <summary>
    /// Created once in the constructor and driven only by UpdateFocusModeVisuals, which switches
    /// fullscreen on entering and leaving focus mode.
    /// </summary>
    private readonly WindowFullscreenController _fullscreenController;
    /// <summary>
    /// The workspace whose ActiveViewModel changes drive DataContext swaps. It is disposed when the
    /// window closes.
    /// </summary>
    private ScanWorkspaceViewModel? _workspace;

    public MainWindow()
    {
        // Must run first: the calls after it read named XAML elements such as AppHeader.
        InitializeComponent();
        WindowLanguage.Attach(this);
        // Adds the support button to the header before the first layout pass. Bounds are clamped
        // to the current work area before the fullscreen controller exists.
        InitializeOfficialDistribution();
        ConfigureInitialWindowBounds();
        _fullscreenController = new WindowFullscreenController(this);
        DataContextChanged += MainWindow_OnDataContextChanged;
        // View-model auto refresh runs only while the window is active. The private
        // SetAutomaticRefreshActive also requires IsVisible.
        Activated += (_, _) => SetAutomaticRefreshActive(true);
        Deactivated += (_, _) => SetAutomaticRefreshActive(false);
        // Stops refresh, drops the property-change subscription and disposes the workspace. Other
        // Closed handlers added later clean up announcements, the language subscription, the toast
        // timer and owned update services.
        Closed += (_, _) =>
        {
            SetAutomaticRefreshActive(false);
            DetachViewModelNotifications(_trackedViewModel);
            if (_workspace is not null)
            {
                _workspace.PropertyChanged -= Workspace_OnPropertyChanged;
                _workspace.Dispose();
            }
        };
    }

    private void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Repeats the DataContext-change synchronisation because some steps only work once layout
        // exists. Responsive widths and the guide mask read ActualWidth/ActualHeight, which are
        // zero before the window is loaded.
        SetAutomaticRefreshActive(IsVisible && IsActive);
        if (DataContext is MainWindowViewModel viewModel)
        {
            // PasswordBox.Password is not a dependency property and cannot be bound, so keys are
            // copied by hand. Both AI setup boxes mirror the same AiSetupApiKey value.
            ApiKeyPasswordBox.Password = viewModel.ApiKey;
            DeepSeekApiKeyPasswordBox.Password = viewModel.AiSetupApiKey;
            CustomApiKeyPasswordBox.Password = viewModel.AiSetupApiKey;
            ApplyTheme(viewModel.SelectedThemeId);
        }

        AttachViewModelNotifications(DataContext as MainWindowViewModel);
        SynchronizeOverlayVisibility(DataContext as MainWindowViewModel);
        ApplyWorkbenchResponsiveLayout();
        // Snaps to the current focus-mode layout without animation so the first frame already
        // matches the view model.
        if (DataContext is MainWindowViewModel { IsFocusMode: var isFocusMode })
        {
            UpdateFocusModeVisuals(isFocusMode, animate: false);
        }
        UpdateExplorerGuideLayout(animateCard: false);
        SynchronizeExplorerGuideFocus(DataContext as MainWindowViewModel);
        // Fire-and-forget: StartSharedRecommendation is async void and catches its own storage
        // errors.
        StartSharedRecommendation();
        // Creates the announcement store once. It returns early when SharedRuntime has not been
        // supplied.
        InitializeAnnouncements();
        if (DataContext is MainWindowViewModel modalViewModel)
        {
            SynchronizeModalFocus(modalViewModel);
        }
    }

    /// <summary>
    /// Pushes the typed key into the view model. When ViewModel_OnPropertyChanged writes back, it
    /// first compares the two values ordinally, so the echo does not loop.
    /// </summary>
    private void ApiKeyPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && sender is PasswordBox passwordBox)
        {
            viewModel.ApiKey = passwordBox.Password;
        }
    }

    /// <summary>
    /// Whichever AI setup box raised the event writes AiSetupApiKey. The resulting property change
    /// then copies the value into the other box.
    /// </summary>
    private void AiSetupApiKeyPasswordBox_OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel && sender is PasswordBox passwordBox)
        {
            viewModel.AiSetupApiKey = passwordBox.Password;
        }
    }

    private void OfficialDocumentation_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Only the provider's own documentation and console pages are opened.
        if (e.Uri.Scheme == Uri.UriSchemeHttps &&
            (string.Equals(e.Uri.Host, "api-docs.deepseek.com", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(e.Uri.Host, "platform.deepseek.com", StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                // UseShellExecute hands the URL to the system's default browser.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
                {
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                LocalizedMessageBox.Show(
                    this,
                    L.T("无法打开浏览器。请检查系统默认浏览器设置后重试。"),
                    L.T("官方说明"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Information,
                    MessageBoxResult.None);
            }
        }

        // Set for every link, including rejected ones, so the Hyperlink never navigates on its
        // own.
        e.Handled = true;
    }

    private void SettingsBackdrop_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marked handled only when settings actually closed, so a disabled close command lets the
        // click continue routing.
        if (DataContext is MainWindowViewModel viewModel && viewModel.CloseSettingsCommand.CanExecute(null))
        {
            viewModel.CloseSettingsCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ModalBackdrop_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only Settings can be dismissed by clicking the backdrop; other modals ignore the click.
        // The event is still always consumed so it cannot reach content behind the modal.
        if (DataContext is MainWindowViewModel { IsSettingsOpen: true } viewModel)
        {
            viewModel.CloseSettingsCommand.Execute(null);
        }

        e.Handled = true;
    }

    private void OverlayExitShield_OnInput(object sender, RoutedEventArgs e)
    {
        // Hooked to the shield that UpdateOverlayExitShield shows while any overlay or the
        // backdrop is fading out. Consuming input here stops clicks and keys from reaching
        // half-closed panels.
        e.Handled = true;
    }

    private void Window_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        // While the guide is open the window is locked down: Escape dismisses it, Tab cycles only
        // the guide's candidates, other Alt combinations, Back and Ctrl+Home are consumed, and any
        // key is blocked while focus is outside the allowed elements.
        if (viewModel.IsExplorerGuideOpen)
        {
            if (e.Key == Key.Escape)
            {
                viewModel.DismissExplorerGuideCommand.Execute(null);
                e.Handled = true;
                return;
            }

            // Alt+F4 still closes the window while the guide is shown.
            if (e.SystemKey == Key.F4 && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                return;
            }

            // Consumes every other Alt chord, such as access keys, so they cannot trigger controls
            // behind the guide.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
            {
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Tab)
            {
                MoveExplorerGuideFocus(viewModel, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
                e.Handled = true;
                return;
            }

            // Back and Ctrl+Home are swallowed so they cannot navigate the view while the guide
            // points at one control.
            if (e.Key == Key.Back || (e.Key == Key.Home && Keyboard.Modifiers.HasFlag(ModifierKeys.Control)))
            {
                e.Handled = true;
                return;
            }

            var isActivationKey = e.Key is Key.Enter or Key.Space;
            // Keys pressed on an allowed element pass through, so Enter can press the highlighted
            // button. Keys pressed anywhere else are consumed.
            var isFocusAllowed = IsAllowedExplorerGuideFocus(Keyboard.FocusedElement as DependencyObject, viewModel);
            if (isActivationKey && !isFocusAllowed)
            {
                e.Handled = true;
                return;
            }

            if (!isFocusAllowed)
            {
                e.Handled = true;
            }

            return;
        }

        // Ctrl shortcuts for task tabs work only when no modal panel is open and a workspace
        // exists.
        var modalPanel = GetActiveModalPanel(viewModel);
        if (modalPanel is null &&
            viewModel.Workspace is { } workspace &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            if (e.Key == Key.Tab)
            {
                // Tab order wraps in both directions. With 3 tabs and the first active,
                // Ctrl+Shift+Tab gives (0 - 1 + 3) % 3 = 2, the last tab. If the active tab is
                // missing from the list, IndexOf is -1 and Ctrl+Tab lands on tab 0.
                var index = workspace.TaskTabs.IndexOf(workspace.ActiveTab);
                var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
                workspace.SelectTabCommand.Execute(
                    workspace.TaskTabs[(index + step + workspace.TaskTabs.Count) % workspace.TaskTabs.Count]);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.W)
            {
                // Ctrl+W is consumed even when the active tab cannot be closed, so it never
                // reaches other controls.
                if (workspace.CloseTabCommand.CanExecute(workspace.ActiveTab))
                {
                    workspace.CloseTabCommand.Execute(workspace.ActiveTab);
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.T)
            {
                // Ctrl+T runs the same ScanCommand as the new-scan button.
                if (viewModel.ScanCommand.CanExecute(null))
                {
                    viewModel.ScanCommand.Execute(null);
                }
                e.Handled = true;
                return;
            }

            if (e.Key == Key.D1)
            {
                // Ctrl+1 jumps to the first task tab.
                workspace.SelectTabCommand.Execute(workspace.TaskTabs[0]);
                e.Handled = true;
                return;
            }
        }

        // Keeps focus inside an open modal. An open drop-down takes precedence: Escape closes only
        // the drop-down, and other keys are left to the combo box.
        if (modalPanel is not null && Keyboard.FocusedElement is DependencyObject focused)
        {
            // Searches upward from the focused element first, then falls back to any open combo
            // box inside the panel, since focus may sit in the drop-down rather than in the combo
            // box's own tree.
            var comboBox = FindVisualAncestor<ComboBox>(focused) ?? FindOpenComboBox(modalPanel);
            if (comboBox?.IsDropDownOpen == true)
            {
                if (e.Key == Key.Escape)
                {
                    comboBox.IsDropDownOpen = false;
                    e.Handled = true;
                }
                return;
            }

            // If focus has escaped the modal, any key except Escape is consumed and pulls focus
            // back to the panel's first focusable control.
            if (!IsDescendantOf(focused, modalPanel) && e.Key != Key.Escape)
            {
                FocusFirstModalControl(modalPanel);
                e.Handled = true;
                return;
            }
        }

        if (e.Key != Key.Escape)
        {
            return;
        }

        // Escape closes exactly one layer, top-most first: report, navigation notice, location
        // picker, help, AI setup, settings, then cancels custom cleanup selection, then leaves
        // focus mode. This order of the first six matches GetActiveModalPanel.
        if (viewModel.IsScanReportOpen)
        {
            viewModel.CloseScanReportCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsScanNavigationNoticeOpen)
        {
            viewModel.CloseScanNavigationNoticeCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsScanLocationPickerOpen)
        {
            viewModel.CloseScanLocationPickerCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsHelpOpen)
        {
            viewModel.CloseHelpCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsAiSetupOpen)
        {
            viewModel.CloseAiSetupCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsSettingsOpen)
        {
            viewModel.CloseSettingsCommand.Execute(null);
            e.Handled = true;
        }
        else if (viewModel.IsCustomCleanupSelectionMode)
        {
            // Consumed even when cancelling is not allowed, so Escape does not fall through to
            // leave focus mode.
            if (viewModel.CancelCustomCleanupSelectionCommand.CanExecute(null))
            {
                viewModel.CancelCustomCleanupSelectionCommand.Execute(null);
            }
            e.Handled = true;
        }
        else if (viewModel.IsFocusMode)
        {
            viewModel.ExitFocusMode();
            e.Handled = true;
        }
    }

    private void ExplorerMetricsBar_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Ignores the zero-width size events raised before layout and the moments when the named
        // parts are not yet created.
        if (ExplorerDisplayControls is null || VolumeUsageMetrics is null || e.NewSize.Width <= 0)
        {
            return;
        }

        // Below 720 px the display controls move to a second row spanning all three columns, with
        // a 10 px top gap. At 700 px they go to row 1, column 0, span 3. At 800 px they stay in
        // row 0, column 2, and the usage metrics get a 20 px right margin.
        var isCompact = e.NewSize.Width < 720;
        Grid.SetRow(ExplorerDisplayControls, isCompact ? 1 : 0);
        Grid.SetColumn(ExplorerDisplayControls, isCompact ? 0 : 2);
        Grid.SetColumnSpan(ExplorerDisplayControls, isCompact ? 3 : 1);
        ExplorerDisplayControls.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        ExplorerDisplayControls.Margin = new Thickness(0, isCompact ? 10 : 0, 0, 0);
        VolumeUsageMetrics.Margin = new Thickness(0, 0, isCompact ? 0 : 20, 0);
    }

    private void WorkbenchGrid_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Focus mode owns the grid layout. A resize re-applies it unless an animated transition is
        // mid-way, in which case that transition's callbacks apply the final layout.
        if (DataContext is MainWindowViewModel { IsFocusMode: true })
        {
            if (!_isApplyingFocusTransition)
            {
                ApplyFocusLayout();
            }
            // The guide mask follows its target's on-screen bounds, so every resize recomputes it.
            UpdateExplorerGuideLayout(animateCard: false);
            return;
        }

        ApplyWorkbenchResponsiveLayout(e.NewSize.Width);
        UpdateExplorerGuideLayout(animateCard: false);
    }

    private void ApplyWorkbenchResponsiveLayout(double? widthOverride = null)
    {
        // Expects at least two rows and two columns; otherwise the indexed definitions below would
        // not exist.
        if (WorkbenchGrid.RowDefinitions.Count < 2 || WorkbenchGrid.ColumnDefinitions.Count < 2)
        {
            return;
        }

        // Prefers the new width from the SizeChanged event when one is given, otherwise the grid's
        // current ActualWidth.
        var width = widthOverride ?? WorkbenchGrid.ActualWidth;
        var hasScanWorkspace = DataContext is MainWindowViewModel { HasScanWorkspace: true };
        ExplorerNavigationBar.Visibility = hasScanWorkspace ? Visibility.Visible : Visibility.Collapsed;
        ExplorerMetricsBar.Visibility = hasScanWorkspace ? Visibility.Visible : Visibility.Collapsed;
        // Details are shown only when a scan has produced a result and no scan is running.
        DetailsWorkspace.Visibility = DataContext is MainWindowViewModel { HasScanResult: true, IsScanning: false }
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Without a scan workspace the treemap spans both columns and the sidebar column is 0
        // wide. With one, the sidebar is 300 px below 980 px and 340 px otherwise, for example 300
        // at 960 px and 340 at 1200 px.
        Grid.SetColumnSpan(TreemapWorkspace, hasScanWorkspace ? 1 : 2);
        WorkbenchGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        WorkbenchGrid.ColumnDefinitions[1].Width = new GridLength(hasScanWorkspace ? (width < 980 ? 300 : 340) : 0);
        WorkbenchGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
        // Row 1 gets zero height and the details pane sits in row 0, column 1, so this layout
        // always uses one row.
        WorkbenchGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Star);
        Grid.SetRow(DetailsWorkspace, 0);
        Grid.SetColumn(DetailsWorkspace, 1);
        DetailsWorkspace.Margin = new Thickness(16, 0, 0, 0);
    }

    private void FocusModeToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The click is left unhandled when the view model reports the toggle as not interactive.
        if (DataContext is MainWindowViewModel { IsFocusModeToggleInteractive: true } viewModel)
        {
            viewModel.ToggleFocusMode();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Drives the fullscreen switch between the normal workbench and the treemap-only focus layout.
    /// Entering fades chrome and treemap out, collapses the chrome, rearranges the grid, then fades
    /// the treemap in. Leaving fades the treemap out, restores the layout, then fades chrome and
    /// treemap in together. Fullscreen and the toggle move at once.
    /// </summary>
    private void UpdateFocusModeVisuals(bool isFocusMode, bool animate)
    {
        _isApplyingFocusTransition = true;
        // Each call captures its own version. Callbacks below exit if a newer call has started or
        // the view model's mode has flipped meanwhile.
        var transitionVersion = ++_focusTransitionVersion;
        _fullscreenController.SetFullscreen(isFocusMode);
        // Moves the toggle to the host for the target mode before AnimateFocusToggle reads its
        // margin. Reparenting resets the margin to 0, so the slide starts from 0, for example 0 to
        // 52 when entering.
        SetFocusTogglePlacement();
        AnimateFocusToggle(isFocusMode, animate);
        var chrome = new FrameworkElement[]
        {
            AppHeader, ExplorerNavigationBar, ExplorerMetricsBar, DetailsWorkspace, AppFooter
        };

        if (isFocusMode)
        {
            // The treemap is faded with the chrome so the grid swap happens while nothing is
            // visible.
            AnimateChromeOpacity(chrome.Append(TreemapWorkspace).ToArray(), 0, animate, () =>
            {
                if (transitionVersion != _focusTransitionVersion ||
                    DataContext is not MainWindowViewModel { IsFocusMode: true })
                {
                    return;
                }

                MainContentGrid.Margin = new Thickness(0, 108, 0, 0);
                AppHeader.Visibility = Visibility.Collapsed;
                AppFooter.Visibility = Visibility.Collapsed;
                ContentHeaderRow.Height = new GridLength(0);
                ContentFooterRow.Height = new GridLength(0);
                ContentWorkbenchRow.Height = new GridLength(1, GridUnitType.Star);
                ExplorerNavigationBar.Visibility = Visibility.Collapsed;
                ExplorerMetricsBar.Visibility = Visibility.Collapsed;
                DetailsWorkspace.Visibility = Visibility.Collapsed;
                WorkbenchGrid.Margin = new Thickness(0);
                WorkbenchGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                WorkbenchGrid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
                WorkbenchGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                WorkbenchGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Star);
                Grid.SetRow(TreemapWorkspace, 0);
                Grid.SetColumn(TreemapWorkspace, 0);
                TreemapWorkspace.Padding = new Thickness(4);
                TreemapView.Margin = new Thickness(4);
                // Re-run after the layout swap so the toggle's host and alignment match the final
                // layout.
                SetFocusTogglePlacement();
                AnimateTreemapWorkspace(true, animate, () => CompleteFocusTransition(transitionVersion));
            });
            return;
        }

        // Leaving mirrors entering: the treemap fades out first, the layout is restored while it
        // is invisible, then everything fades back in.
        AnimateTreemapWorkspace(false, animate, () =>
        {
            if (transitionVersion != _focusTransitionVersion ||
                DataContext is not MainWindowViewModel { IsFocusMode: false })
            {
                return;
            }

            MainContentGrid.Margin = new Thickness(18, 62, 18, 18);
            WorkbenchGrid.Margin = new Thickness(0, 18, 0, 14);
            TreemapWorkspace.Padding = new Thickness(14);
            TreemapView.Margin = new Thickness(10);
            AppHeader.Visibility = Visibility.Visible;
            AppFooter.Visibility = Visibility.Visible;
            ContentHeaderRow.Height = GridLength.Auto;
            ContentFooterRow.Height = GridLength.Auto;
            ContentWorkbenchRow.Height = new GridLength(1, GridUnitType.Star);
            ExplorerNavigationBar.Visibility = Visibility.Visible;
            ExplorerMetricsBar.Visibility = Visibility.Visible;
            DetailsWorkspace.Visibility = Visibility.Visible;
            // Recomputes column widths and the visibility of the navigation, metrics and details
            // panes from the current scan state.
            ApplyWorkbenchResponsiveLayout();
            SetFocusTogglePlacement();
            // Clears any held animation and starts each chrome element from fully transparent, so
            // the fade-in is visible whatever its previous opacity was.
            foreach (var element in chrome)
            {
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 0;
            }

            // The transition ends once both the chrome and the treemap have faded in.
            var remaining = 2;
            void OnPartCompleted()
            {
                if (--remaining == 0)
                {
                    CompleteFocusTransition(transitionVersion);
                }
            }

            AnimateChromeOpacity(chrome, 1, animate, OnPartCompleted);
            AnimateTreemapWorkspace(true, animate, OnPartCompleted);
        });
    }

    /// <summary>
    /// Fades and scales the treemap between full size and 98.5 %. Finish writes the end values as
    /// base values and restores hit testing, so the state stays put once animations are cleared.
    /// `completed` runs once, from Finish.
    /// </summary>
    private void AnimateTreemapWorkspace(bool show, bool animate, Action? completed = null)
    {
        var targetOpacity = show ? 1d : 0d;
        var targetScale = show ? 1d : 0.985;
        // During an animated show, clicks are blocked until Finish. A hidden treemap never takes
        // clicks.
        TreemapWorkspace.IsHitTestVisible = show && !animate;
        TreemapWorkspace.BeginAnimation(UIElement.OpacityProperty, null);
        TreemapWorkspaceScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        TreemapWorkspaceScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        // An animated show always grows from 98.5 %. Opacity starts from whatever value it
        // currently has.
        if (show && animate)
        {
            TreemapWorkspaceScale.ScaleX = 0.985;
            TreemapWorkspaceScale.ScaleY = 0.985;
        }

        void Finish()
        {
            TreemapWorkspace.Opacity = targetOpacity;
            TreemapWorkspaceScale.ScaleX = targetScale;
            TreemapWorkspaceScale.ScaleY = targetScale;
            TreemapWorkspace.IsHitTestVisible = show;
            completed?.Invoke();
        }

        if (!animate)
        {
            Finish();
            return;
        }

        var duration = show ? TreemapLayoutFadeInDuration : TreemapLayoutFadeOutDuration;
        var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
        var opacityAnimation = new DoubleAnimation(targetOpacity, duration)
        {
            EasingFunction = easing,
            FillBehavior = FillBehavior.HoldEnd
        };
        // Only the opacity animation signals completion. The two scale animations use the same
        // duration, so they end at the same time.
        opacityAnimation.Completed += (_, _) => Finish();
        TreemapWorkspace.BeginAnimation(UIElement.OpacityProperty, opacityAnimation);
        TreemapWorkspaceScale.BeginAnimation(
            ScaleTransform.ScaleXProperty,
            new DoubleAnimation(targetScale, duration)
            {
                EasingFunction = easing,
                FillBehavior = FillBehavior.HoldEnd
            });
        TreemapWorkspaceScale.BeginAnimation(
            ScaleTransform.ScaleYProperty,
            new DoubleAnimation(targetScale, duration)
            {
                EasingFunction = easing,
                FillBehavior = FillBehavior.HoldEnd
            });
    }

    /// <summary>
    /// Only the most recent transition clears the in-progress flag. The guide layout is then
    /// recomputed because the toggle, a possible guide target, has moved.
    /// </summary>
    private void CompleteFocusTransition(int transitionVersion)
    {
        if (transitionVersion == _focusTransitionVersion)
        {
            _isApplyingFocusTransition = false;
            UpdateExplorerGuideLayout(animateCard: false);
        }
    }

    /// <summary>
    /// The part of the focus layout that depends on size, re-applied on resize without touching
    /// visibility or animations.
    /// </summary>
    private void ApplyFocusLayout()
    {
        MainContentGrid.Margin = new Thickness(0, 108, 0, 0);
        WorkbenchGrid.Margin = new Thickness(0);
        ContentHeaderRow.Height = new GridLength(0);
        ContentFooterRow.Height = new GridLength(0);
        ContentWorkbenchRow.Height = new GridLength(1, GridUnitType.Star);
        WorkbenchGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
        WorkbenchGrid.ColumnDefinitions[1].Width = new GridLength(0, GridUnitType.Star);
        WorkbenchGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
        WorkbenchGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Star);
        SetFocusTogglePlacement();
    }

    private void SetFocusTogglePlacement()
    {
        // In focus mode the toggle moves to RootLayout, outside the collapsed header and workbench
        // chrome. Otherwise it lives in WorkbenchFocusToggleHost.
        var isFocusMode = DataContext is MainWindowViewModel { IsFocusMode: true };
        Grid host = isFocusMode ? RootLayout : WorkbenchFocusToggleHost;
        if (FocusModeToggleButton.Parent != host)
        {
            // A pending margin animation is cleared before reparenting so it cannot keep driving
            // the margin from the old position.
            FocusModeToggleButton.BeginAnimation(MarginProperty, null);
            FocusModeToggleButton.Margin = new Thickness(0);
            // An element can have only one visual parent, so it must be removed from the old panel
            // before it is added to the new one.
            if (FocusModeToggleButton.Parent is Panel previousHost)
            {
                previousHost.Children.Remove(FocusModeToggleButton);
            }
            host.Children.Add(FocusModeToggleButton);
        }

        Grid.SetRow(FocusModeToggleButton, 0);
        Grid.SetRowSpan(FocusModeToggleButton, 1);
        FocusModeToggleButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        FocusModeToggleButton.VerticalAlignment = isFocusMode
            ? System.Windows.VerticalAlignment.Top
            : System.Windows.VerticalAlignment.Center;
    }

    private void AnimateFocusToggle(bool isFocusMode, bool animate)
    {
        // Updates the tooltip, glyphs and size at once (52 px in focus mode, 40 px otherwise).
        // Only the top margin is animated.
        FocusModeToggleButton.ToolTip = isFocusMode
            ? L.T("退出全屏并返回工作台（Esc）")
            : L.T("全屏浏览文件块");
        FocusModeEntryGlyph.Visibility = isFocusMode ? Visibility.Collapsed : Visibility.Visible;
        FocusModeExitGlyph.Visibility = isFocusMode ? Visibility.Visible : Visibility.Collapsed;
        FocusModeToggleButton.Width = isFocusMode ? 52 : 40;
        FocusModeToggleButton.Height = isFocusMode ? 52 : 40;
        var targetMargin = new Thickness(0, isFocusMode ? 52 : 0, 0, 0);
        // Reads the current, possibly animated, margin, then clears the animation and stores that
        // value as the base. A toggle pressed mid-slide therefore reverses from where the button
        // is instead of jumping.
        var currentMargin = FocusModeToggleButton.Margin;
        FocusModeToggleButton.BeginAnimation(MarginProperty, null);
        FocusModeToggleButton.Margin = currentMargin;
        if (!animate)
        {
            FocusModeToggleButton.Margin = targetMargin;
            return;
        }

        var marginAnimation = new ThicknessAnimation(currentMargin, targetMargin, FocusTransitionDuration)
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.HoldEnd
        };
        FocusModeToggleButton.BeginAnimation(MarginProperty, marginAnimation);
    }

    /// <summary>
    /// Fades a set of elements to one opacity. `completed` runs once, after the last element
    /// finishes. An empty list calls it at once, and without animation values are set directly and
    /// it runs synchronously.
    /// </summary>
    private void AnimateChromeOpacity(
        IReadOnlyList<FrameworkElement> elements,
        double target,
        bool animate,
        Action? completed = null)
    {
        var duration = animate ? FocusTransitionDuration : TimeSpan.Zero;
        var remaining = elements.Count;
        if (remaining == 0)
        {
            completed?.Invoke();
            return;
        }

        foreach (var element in elements)
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            if (!animate)
            {
                element.Opacity = target;
                if (--remaining == 0)
                {
                    completed?.Invoke();
                }
                continue;
            }

            var animation = new DoubleAnimation
            {
                To = target,
                Duration = duration,
                FillBehavior = FillBehavior.HoldEnd
            };
            // Each element writes its target as a base value when done, so the result stays if the
            // held animation is later cleared.
            animation.Completed += (_, _) =>
            {
                element.Opacity = target;
                if (--remaining == 0)
                {
                    completed?.Invoke();
                }
            };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }

    private void VisualTile_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not MainWindowViewModel viewModel ||
            sender is not FrameworkElement { DataContext: VisualExplorerItem item })
        {
            return;
        }

        // During a scan, tile clicks do not select or zoom. They open the notice explaining that
        // navigation waits for the scan to finish.
        if (viewModel.IsScanning)
        {
            if (viewModel.ShowScanNavigationNoticeCommand.CanExecute(null))
            {
                viewModel.ShowScanNavigationNoticeCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        viewModel.SelectedNode = item.DisplayNode;
        // Overflow tiles open on a single click; ordinary tiles on a double click.
        var isOverflow = DisplayNodeMetadata.IsOverflow(item.DisplayNode);
        // Overflow tiles zoom on a single click, ordinary tiles on a double click. A double click
        // on an ordinary tile selects it on the first release (ClickCount 1) and zooms on the
        // second (ClickCount 2).
        var shouldZoom = (isOverflow && e.ClickCount == 1) || (!isOverflow && e.ClickCount == 2);
        if (shouldZoom && viewModel.ZoomIntoNodeCommand.CanExecute(item.DisplayNode))
        {
            viewModel.ZoomIntoNodeCommand.Execute(item.DisplayNode);
        }
        e.Handled = true;
    }

    private void MainWindow_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        (e.OldValue as MainWindowViewModel)?.SetAutomaticRefreshActive(false);
        // Moves the property-change subscription to the new view model.
        // AttachViewModelNotifications also detaches whatever was tracked before.
        DetachViewModelNotifications(e.OldValue as INotifyPropertyChanged);
        AttachViewModelNotifications(e.NewValue as MainWindowViewModel);
        if (e.NewValue is MainWindowViewModel viewModel)
        {
            // Lets the view model show confirmation dialogs owned by this window without
            // referencing WPF types itself.
            viewModel.ConfirmAiSubmissionAsync = ConfirmAiSubmissionAsync;
            viewModel.ConfirmBudgetContinuationAsync = ConfirmBudgetContinuationAsync;
            AttachWorkspace(viewModel.Workspace);
            ApiKeyPasswordBox.Password = viewModel.ApiKey;
            DeepSeekApiKeyPasswordBox.Password = viewModel.AiSetupApiKey;
            CustomApiKeyPasswordBox.Password = viewModel.AiSetupApiKey;
            ApplyTheme(viewModel.SelectedThemeId);
            SynchronizeOverlayVisibility(viewModel);
            UpdateFocusModeVisuals(viewModel.IsFocusMode, animate: false);
            SynchronizeModalFocus(viewModel);
            // Auto refresh starts only if the window is both visible and active at the moment of
            // the swap.
            viewModel.SetAutomaticRefreshActive(IsVisible && IsActive);
        }

        UpdateExplorerGuideLayout(animateCard: false);
    }

    private void AttachWorkspace(ScanWorkspaceViewModel? workspace)
    {
        // Idempotent: the same workspace keeps its single subscription.
        if (_workspace == workspace)
        {
            return;
        }

        if (_workspace is not null)
        {
            _workspace.PropertyChanged -= Workspace_OnPropertyChanged;
        }

        _workspace = workspace;
        if (_workspace is not null)
        {
            _workspace.PropertyChanged += Workspace_OnPropertyChanged;
        }
    }

    private void Workspace_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of ActiveViewModel matters here, and only while a workspace is attached.
        if (e.PropertyName != "ActiveViewModel" || _workspace is null)
        {
            return;
        }

        if (DataContext is MainWindowViewModel previous)
        {
            // The outgoing tab's navigation notice and report are closed so they are not still
            // open when the user returns to it.
            previous.IsScanNavigationNoticeOpen = false;
            previous.CloseScanReportCommand.Execute(null);
        }

        // Modal focus state is cleared before the swap. MainWindow_OnDataContextChanged then
        // starts fresh and never restores focus into the other tab's controls.
        _activeModalPanel = null;
        _focusBeforeModal = null;
        // Setting DataContext raises MainWindow_OnDataContextChanged, which re-syncs passwords,
        // theme, overlays and focus mode for the new tab.
        DataContext = _workspace.ActiveViewModel;
        ApplyWorkbenchResponsiveLayout();
        var selectedTab = _workspace.ActiveTab;
        // Queued at Loaded priority so the tab's container has been generated. Skipped if another
        // tab became active in the meantime.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (_workspace?.ActiveTab == selectedTab &&
                TaskTabItems.ItemContainerGenerator.ContainerFromItem(selectedTab) is FrameworkElement container)
            {
                container.BringIntoView();
            }
        }, DispatcherPriority.Loaded);
    }

    private void SetAutomaticRefreshActive(bool active)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            // The window must be visible as well as active. An Activated event while the window is
            // hidden still passes false.
            viewModel.SetAutomaticRefreshActive(active && IsVisible);
        }
    }

    private void TaskTabsScroller_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // With no horizontal overflow the wheel event is left alone so parent scrollers still
        // receive it.
        if (TaskTabsScroller.ScrollableWidth <= 0)
        {
            return;
        }

        // One wheel notch up (Delta +120) moves the tab strip 120 px to the left, and a notch down
        // moves it right.
        TaskTabsScroller.ScrollToHorizontalOffset(TaskTabsScroller.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    private void SettingsComboBox_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // A closed combo box must not swallow the wheel; scroll the surrounding panel instead.
        var comboBox = FindVisualAncestor<ComboBox>(e.OriginalSource as DependencyObject)
            ?? FindVisualAncestor<ComboBox>(e.Source as DependencyObject);
        // An open drop-down keeps the wheel for scrolling its own items.
        if (comboBox is null || comboBox.IsDropDownOpen)
        {
            return;
        }

        e.Handled = true;
        // Re-raises the wheel on the nearest enclosing ScrollViewer as a fresh event, so the
        // settings panel scrolls instead of the closed combo box changing its selection.
        if (FindVisualAncestor<ScrollViewer>(comboBox) is { } scrollViewer)
        {
            scrollViewer.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = Mouse.MouseWheelEvent,
                Source = scrollViewer
            });
        }
    }

    private void AttachViewModelNotifications(MainWindowViewModel? viewModel)
    {
        // Null and the already-tracked model are ignored, so there is never more than one
        // subscription.
        if (viewModel is null || _trackedViewModel == viewModel)
        {
            return;
        }

        DetachViewModelNotifications(_trackedViewModel);
        _trackedViewModel = viewModel;
        _trackedViewModel.PropertyChanged += ViewModel_OnPropertyChanged;
    }

    private void DetachViewModelNotifications(INotifyPropertyChanged? previousViewModel)
    {
        if (previousViewModel is null)
        {
            return;
        }

        previousViewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
        // Clears the tracked reference only if it is the model being detached. A different tracked
        // model stays subscribed.
        if (_trackedViewModel == previousViewModel)
        {
            _trackedViewModel = null;
        }
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Writes back only when the values differ. Setting Password raises PasswordChanged, which
        // writes to the view model again; the ordinal check ends that round trip and leaves the
        // caret alone while typing.
        if (e.PropertyName == "ApiKey" &&
            sender is MainWindowViewModel apiKeyViewModel &&
            !string.Equals(ApiKeyPasswordBox.Password, apiKeyViewModel.ApiKey, StringComparison.Ordinal))
        {
            ApiKeyPasswordBox.Password = apiKeyViewModel.ApiKey;
        }

        // A change of AiSetupTitle also re-copies the key into both setup boxes.
        if (sender is MainWindowViewModel setupViewModel &&
            e.PropertyName is "AiSetupApiKey" or "AiSetupTitle")
        {
            if (!string.Equals(DeepSeekApiKeyPasswordBox.Password, setupViewModel.AiSetupApiKey, StringComparison.Ordinal))
            {
                DeepSeekApiKeyPasswordBox.Password = setupViewModel.AiSetupApiKey;
            }
            if (!string.Equals(CustomApiKeyPasswordBox.Password, setupViewModel.AiSetupApiKey, StringComparison.Ordinal))
            {
                CustomApiKeyPasswordBox.Password = setupViewModel.AiSetupApiKey;
            }
        }

        if (e.PropertyName == "SelectedThemeId" && sender is MainWindowViewModel themeViewModel)
        {
            ApplyTheme(themeViewModel.SelectedThemeId);
        }

        if (e.PropertyName == "IsReduceMotionEnabled" && sender is MainWindowViewModel motionViewModel)
        {
            HomeLanding.ApplyMotionPreference(motionViewModel.IsReduceMotionEnabled);
        }

        // Scroll resets are queued at Background priority, below layout and render, so they act on
        // the refreshed list rather than the old one.
        if (e.PropertyName is "CurrentRoot" or "VisibleAnalysisItems" or "HasVisibleAnalysisItems")
        {
            _ = Dispatcher.InvokeAsync(ScrollAnalysisResultsToTop, DispatcherPriority.Background);
        }

        if (e.PropertyName is "SelectedNode" or "SelectedAnalysisItem")
        {
            _ = Dispatcher.InvokeAsync(ScrollSelectedDetailsToTop, DispatcherPriority.Background);
        }

        if (e.PropertyName == "IsFocusMode" && sender is MainWindowViewModel focusViewModel)
        {
            // Focus-mode changes animate only when viewport motion is enabled.
            UpdateFocusModeVisuals(focusViewModel.IsFocusMode, focusViewModel.IsViewportMotionEnabled);
        }

        if (e.PropertyName is "IsScanning" or "HasScanWorkspace")
        {
            // Re-applied at Loaded priority after the visual tree has caught up. Skipped in focus
            // mode, where the focus layout owns the grid.
            _ = Dispatcher.InvokeAsync(() =>
            {
                if (DataContext is MainWindowViewModel { IsFocusMode: false })
                {
                    ApplyWorkbenchResponsiveLayout();
                }
            }, DispatcherPriority.Loaded);
        }

        if (sender is MainWindowViewModel viewModel)
        {
            switch (e.PropertyName)
            {
                case "IsSettingsOpen":
                    SetOverlayOpenState(SettingsOverlay, viewModel.IsSettingsOpen);
                    break;
                case "IsHelpOpen":
                    SetOverlayOpenState(HelpOverlay, viewModel.IsHelpOpen);
                    break;
                case "IsScanLocationPickerOpen":
                    SetOverlayOpenState(ScanLocationPickerOverlay, viewModel.IsScanLocationPickerOpen);
                    break;
                case "IsAiSetupOpen":
                    SetOverlayOpenState(AiSetupOverlay, viewModel.IsAiSetupOpen);
                    break;
                case "IsScanReportOpen":
                    SetOverlayOpenState(ScanReportOverlay, viewModel.IsScanReportOpen);
                    break;
                case "IsScanNavigationNoticeOpen":
                    SetOverlayOpenState(ScanNavigationNoticeOverlay, viewModel.IsScanNavigationNoticeOpen);
                    break;
                case "IsExplorerGuideOpen":
                    SetOverlayOpenState(ExplorerGuideOverlay, viewModel.IsExplorerGuideOpen);
                    SynchronizeExplorerGuideFocus(viewModel);
                    break;
                // Turning motion off ends every running animation. Overlays snap to their desired
                // state, pending exit timers are cancelled, and the focus layout is redrawn
                // without animation.
                case "IsViewportMotionEnabled" when !viewModel.IsViewportMotionEnabled:
                    ResetOverlayMotion();
                    foreach (var overlay in new FrameworkElement[]
                             {
                                 SettingsOverlay, HelpOverlay, ScanLocationPickerOverlay, AiSetupOverlay,
                                 ScanReportOverlay, ScanNavigationNoticeOverlay, ExplorerGuideOverlay
                             })
                    {
                        CancelOverlayExit(overlay);
                        overlay.Opacity = 1;
                        overlay.Visibility = GetOverlayDesiredVisibility(overlay) ? Visibility.Visible : Visibility.Collapsed;
                        overlay.IsHitTestVisible = GetOverlayDesiredVisibility(overlay);
                    }
                    UpdateFocusModeVisuals(viewModel.IsFocusMode, animate: false);
                    break;
            }

            if (e.PropertyName is "IsSettingsOpen" or "IsHelpOpen" or "IsScanLocationPickerOpen" or "IsAiSetupOpen"
                or "IsScanReportOpen" or "IsScanNavigationNoticeOpen" or "IsExplorerGuideOpen")
            {
                // The backdrop animates unless the guide is open, because the guide draws its own
                // mask. Modal focus is synchronised after every modal open-state change.
                UpdateModalBackdrop(viewModel, !viewModel.IsExplorerGuideOpen);
                SynchronizeModalFocus(viewModel);
            }
            else if (e.PropertyName == "IsViewportMotionEnabled" && !viewModel.IsViewportMotionEnabled)
            {
                UpdateModalBackdrop(viewModel, animate: false);
            }
        }

        // Guide geometry depends on layout, so it is recomputed at Loaded priority. The
        // instruction card fades in only on a step change.
        if (e.PropertyName is "IsExplorerGuideOpen" or "ExplorerGuideStep" or "IsViewportMotionEnabled" or "IsScanLocationPickerOpen")
        {
            if (e.PropertyName == "ExplorerGuideStep" && DataContext is MainWindowViewModel guideViewModel)
            {
                // A new step can change the target, so focus that was allowed on the previous
                // target is checked again against the new allowed set.
                KeepExplorerGuideFocusInside(guideViewModel);
            }

            var animateCard = e.PropertyName == "ExplorerGuideStep";
            _ = Dispatcher.InvokeAsync(() => UpdateExplorerGuideLayout(animateCard), DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Snaps every overlay and the backdrop to the view model's state without animation. Used on
    /// load and on every DataContext change.
    /// </summary>
    private void SynchronizeOverlayVisibility(MainWindowViewModel? viewModel)
    {
        if (viewModel is null)
        {
            return;
        }

        SetOverlayOpenState(SettingsOverlay, viewModel.IsSettingsOpen, animate: false);
        SetOverlayOpenState(HelpOverlay, viewModel.IsHelpOpen, animate: false);
        SetOverlayOpenState(ScanLocationPickerOverlay, viewModel.IsScanLocationPickerOpen, animate: false);
        SetOverlayOpenState(AiSetupOverlay, viewModel.IsAiSetupOpen, animate: false);
        SetOverlayOpenState(ScanReportOverlay, viewModel.IsScanReportOpen, animate: false);
        SetOverlayOpenState(ScanNavigationNoticeOverlay, viewModel.IsScanNavigationNoticeOpen, animate: false);
        SetOverlayOpenState(ExplorerGuideOverlay, viewModel.IsExplorerGuideOpen, animate: false);
        UpdateModalBackdrop(viewModel, animate: false);
    }

    /// <summary>
    /// The explorer guide is deliberately not counted, since it never uses the shared backdrop.
    /// </summary>
    private static bool HasOpenModal(MainWindowViewModel viewModel) =>
        viewModel.IsSettingsOpen ||
        viewModel.IsHelpOpen ||
        viewModel.IsScanLocationPickerOpen ||
        viewModel.IsAiSetupOpen ||
        viewModel.IsScanNavigationNoticeOpen ||
        viewModel.IsScanReportOpen;

    /// <summary>
    /// Shows the dimming backdrop while any modal is open and the guide is closed. Fading in starts
    /// from the current opacity if a fade-out was under way, so a quick close-and-reopen reverses
    /// smoothly. Fading out keeps the layer hit-testable until a timer collapses it.
    /// </summary>
    private void UpdateModalBackdrop(MainWindowViewModel viewModel, bool animate = true)
    {
        var shouldShow = !viewModel.IsExplorerGuideOpen && HasOpenModal(viewModel);
        var useMotion = animate && viewModel.IsViewportMotionEnabled;
        CancelModalBackdropExit();
        var wasVisible = ModalBackdropLayer.Visibility == Visibility.Visible;
        // StopAndReadCurrentValue freezes any running fade at its current value, so the next
        // animation starts from there instead of jumping.
        var currentOpacity = wasVisible
            ? StopAndReadCurrentValue(ModalBackdropLayer, UIElement.OpacityProperty)
            : 0;

        if (shouldShow)
        {
            ModalBackdropLayer.Visibility = Visibility.Visible;
            ModalBackdropLayer.IsHitTestVisible = true;
            if (!useMotion)
            {
                ModalBackdropLayer.Opacity = 1;
                return;
            }

            var startOpacity = wasVisible ? Math.Clamp(currentOpacity, 0, 1) : 0;
            ModalBackdropLayer.Opacity = startOpacity;
            ModalBackdropLayer.BeginAnimation(
                UIElement.OpacityProperty,
                CreateOverlayOpacityAnimation(startOpacity, 1, OverlayEnterDuration));
            return;
        }

        // Already hidden: make sure it is collapsed and reset to opacity 1, ready for the next
        // show.
        if (!wasVisible)
        {
            ModalBackdropLayer.IsHitTestVisible = false;
            ModalBackdropLayer.Visibility = Visibility.Collapsed;
            ModalBackdropLayer.Opacity = 1;
            return;
        }

        // Stays hit-testable during the fade-out so clicks cannot reach content behind a closing
        // modal.
        ModalBackdropLayer.IsHitTestVisible = true;
        if (!useMotion)
        {
            ModalBackdropLayer.BeginAnimation(UIElement.OpacityProperty, null);
            ModalBackdropLayer.Opacity = 1;
            ModalBackdropLayer.Visibility = Visibility.Collapsed;
            return;
        }

        ModalBackdropLayer.BeginAnimation(
            UIElement.OpacityProperty,
            CreateOverlayOpacityAnimation(currentOpacity, 0, OverlayExitDuration));
        // The timer interval equals the fade duration. When it ticks, the layer is collapsed and
        // its opacity reset to 1.
        _modalBackdropExitTimer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = OverlayExitDuration
        };
        _modalBackdropExitTimer.Tick += (_, _) =>
        {
            CancelModalBackdropExit();
            // A modal may have opened while the fade was running. The backdrop is then left
            // visible, because the show path has already restarted its fade-in.
            if (DataContext is MainWindowViewModel current && HasOpenModal(current))
            {
                return;
            }

            ModalBackdropLayer.BeginAnimation(UIElement.OpacityProperty, null);
            ModalBackdropLayer.Opacity = 1;
            ModalBackdropLayer.Visibility = Visibility.Collapsed;
            ModalBackdropLayer.IsHitTestVisible = false;
        };
        _modalBackdropExitTimer.Start();
        // The pending backdrop exit now counts toward the input-blocking shield.
        UpdateOverlayExitShield();
    }

    private void CancelModalBackdropExit()
    {
        if (_modalBackdropExitTimer is null)
        {
            return;
        }

        // Stopping the timer before it ticks means the collapse never happens, which is what a
        // reopen needs.
        _modalBackdropExitTimer.Stop();
        _modalBackdropExitTimer = null;
        UpdateOverlayExitShield();
    }

    /// <summary>
    /// Opens or closes one overlay. The desired state is recorded first and any pending exit is
    /// cancelled, so the latest call wins. Closing with motion slides and fades the panel out and
    /// lets a timer collapse it. Without motion every change is immediate.
    /// </summary>
    private void SetOverlayOpenState(FrameworkElement overlay, bool isOpen, bool animate = true)
    {
        _overlayDesiredVisibility[overlay] = isOpen;
        CancelOverlayExit(overlay);
        var useMotion = animate && DataContext is MainWindowViewModel { IsViewportMotionEnabled: true };

        if (isOpen)
        {
            var wasVisible = overlay.Visibility == Visibility.Visible;
            var previousOpacity = overlay.Opacity;
            overlay.Visibility = Visibility.Visible;
            overlay.IsHitTestVisible = true;
            overlay.BeginAnimation(UIElement.OpacityProperty, null);
            // If the overlay was still visible mid-exit and motion is on, the fade-in continues
            // from its current opacity, for example 0.4 to 1. Otherwise it starts from 0, or shows
            // at 1 at once when motion is off.
            var startOpacity = wasVisible && useMotion ? Math.Clamp(previousOpacity, 0, 1) : 0;
            overlay.Opacity = useMotion ? startOpacity : 1;
            if (GetOverlayPanel(overlay) is { } enteringPanel)
            {
                // wasVisible is passed as continueFromCurrent, so a reopened panel slides back
                // from its current offset instead of restarting from the full slide distance.
                SetPanelMotion(enteringPanel, entering: true, useMotion, wasVisible);
            }
            if (useMotion)
            {
                overlay.BeginAnimation(
                    UIElement.OpacityProperty,
                    CreateOverlayOpacityAnimation(startOpacity, 1, TimeSpan.FromMilliseconds(170)));
            }
            return;
        }

        // Closing an overlay that is already hidden just makes sure it is collapsed and not
        // hit-testable.
        if (overlay.Visibility != Visibility.Visible)
        {
            overlay.IsHitTestVisible = false;
            overlay.Visibility = Visibility.Collapsed;
            return;
        }

        // Clicks stop reaching the overlay as soon as closing starts, even though it stays on
        // screen during the fade.
        overlay.IsHitTestVisible = false;
        if (!useMotion)
        {
            overlay.BeginAnimation(UIElement.OpacityProperty, null);
            overlay.Opacity = 1;
            ResetPanelMotion(overlay);
            overlay.Visibility = Visibility.Collapsed;
            return;
        }

        if (GetOverlayPanel(overlay) is { } exitingPanel)
        {
            SetPanelMotion(exitingPanel, entering: false, animate: true, continueFromCurrent: true);
        }
        overlay.BeginAnimation(
            UIElement.OpacityProperty,
            CreateOverlayOpacityAnimation(overlay.Opacity, 0, OverlayExitDuration));
        var timer = new DispatcherTimer(DispatcherPriority.Render, Dispatcher)
        {
            Interval = OverlayExitDuration
        };
        timer.Tick += (_, _) =>
        {
            // A tick is ignored unless this timer is still the one registered for the overlay. A
            // replaced or cancelled timer therefore cannot collapse it.
            if (!_overlayExitTimers.TryGetValue(overlay, out var currentTimer) || currentTimer != timer)
            {
                return;
            }

            timer.Stop();
            _overlayExitTimers.Remove(overlay);
            // Reopened while fading out: the timer only removes itself and leaves the overlay
            // visible.
            if (GetOverlayDesiredVisibility(overlay))
            {
                UpdateOverlayExitShield();
                return;
            }

            // Opacity is reset to 1 and the panel transforms to identity after collapsing, so the
            // next open starts from a clean state.
            overlay.BeginAnimation(UIElement.OpacityProperty, null);
            overlay.Opacity = 1;
            ResetPanelMotion(overlay);
            overlay.Visibility = Visibility.Collapsed;
            UpdateOverlayExitShield();
        };
        _overlayExitTimers[overlay] = timer;
        timer.Start();
        UpdateOverlayExitShield();
    }

    private void CancelOverlayExit(FrameworkElement overlay)
    {
        // Removes and stops the timer in one step. The shield is re-evaluated only if something
        // was actually pending.
        if (_overlayExitTimers.Remove(overlay, out var timer))
        {
            timer.Stop();
            UpdateOverlayExitShield();
        }
    }

    /// <summary>
    /// Called after every change to either kind of exit timer, so the shield is up exactly while an
    /// overlay or the backdrop has a pending exit.
    /// </summary>
    private void UpdateOverlayExitShield()
    {
        // Swallow input while an overlay is still fading out.
        var isExiting = _overlayExitTimers.Count > 0 || _modalBackdropExitTimer is not null;
        OverlayExitShield.Visibility = isExiting ? Visibility.Visible : Visibility.Collapsed;
        OverlayExitShield.IsHitTestVisible = isExiting;
    }

    private bool GetOverlayDesiredVisibility(FrameworkElement overlay) =>
        _overlayDesiredVisibility.TryGetValue(overlay, out var isOpen) && isOpen;

    /// <summary>
    /// Maps an overlay by its XAML name to the inner panel that slides and scales. The picker
    /// animates LocationPickerTarget and the guide its instruction card. Unknown names get no panel
    /// motion.
    /// </summary>
    private FrameworkElement? GetOverlayPanel(FrameworkElement overlay) =>
        overlay.Name switch
        {
            "SettingsOverlay" => SettingsPanel,
            "HelpOverlay" => HelpPanel,
            "ScanLocationPickerOverlay" => LocationPickerTarget,
            "AiSetupOverlay" => AiSetupPanel,
            "ScanReportOverlay" => ScanReportPanel,
            "ScanNavigationNoticeOverlay" => ScanNavigationNoticePanel,
            "ExplorerGuideOverlay" => GuideInstructionCard,
            _ => null
        };

    /// <summary>
    /// Slides and scales a panel in or out. It needs a TranslateTransform in RenderTransform, alone
    /// or in a TransformGroup, and does nothing without one. Current offsets and scales are frozen
    /// first, so interrupted motions continue from where they are.
    /// </summary>
    private static void SetPanelMotion(FrameworkElement panel, bool entering, bool animate, bool continueFromCurrent)
    {
        var translate = FindTranslateTransform(panel.RenderTransform);
        var scale = FindScaleTransform(panel.RenderTransform);
        if (translate is null)
        {
            return;
        }

        // Panels tagged "X" slide horizontally; all others slide vertically.
        var isHorizontal = string.Equals(panel.Tag as string, "X", StringComparison.Ordinal);
        // Horizontal panels travel 14 px and vertical ones 9 px. The cross axis is zeroed before
        // animating.
        var distance = isHorizontal ? 14d : 9d;
        var offsetProperty = isHorizontal ? TranslateTransform.XProperty : TranslateTransform.YProperty;
        var duration = entering ? OverlayEnterDuration : OverlayExitDuration;
        var currentX = StopAndReadCurrentValue(translate, TranslateTransform.XProperty);
        var currentY = StopAndReadCurrentValue(translate, TranslateTransform.YProperty);
        var currentOffset = isHorizontal ? currentX : currentY;
        var currentScaleX = scale is null ? 1d : StopAndReadCurrentValue(scale, ScaleTransform.ScaleXProperty);
        var currentScaleY = scale is null ? 1d : StopAndReadCurrentValue(scale, ScaleTransform.ScaleYProperty);

        if (!animate)
        {
            translate.X = 0;
            translate.Y = 0;
            if (scale is not null)
            {
                scale.ScaleX = 1;
                scale.ScaleY = 1;
            }
            return;
        }

        if (isHorizontal)
        {
            translate.Y = 0;
        }
        else
        {
            translate.X = 0;
        }

        // Entering slides from the full distance to 0, or from the current offset when continuing.
        // Exiting moves from the current offset to -0.45 × distance, which is -4.05 px vertically
        // or -6.3 px horizontally.
        var fromOffset = entering && !continueFromCurrent ? distance : currentOffset;
        var toOffset = entering ? 0 : -distance * 0.45;
        // The end value is written as the base value before animating with FillBehavior.Stop, so
        // once the clock releases the property the panel already rests at the target.
        translate.SetValue(offsetProperty, toOffset);
        translate.BeginAnimation(offsetProperty, new DoubleAnimation(fromOffset, toOffset, duration)
        {
            EasingFunction = new CubicEase { EasingMode = entering ? EasingMode.EaseOut : EasingMode.EaseIn },
            FillBehavior = FillBehavior.Stop
        });

        if (scale is not null)
        {
            // A fresh entry grows from 98.5 %. Continuing or exiting starts from the current
            // scale. Exits shrink to 99 %.
            var fromScaleX = continueFromCurrent || !entering ? currentScaleX : 0.985;
            var fromScaleY = continueFromCurrent || !entering ? currentScaleY : 0.985;
            var toScale = entering ? 1d : 0.99;
            scale.ScaleX = toScale;
            scale.ScaleY = toScale;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(fromScaleX, toScale, duration)
            {
                EasingFunction = new CubicEase { EasingMode = entering ? EasingMode.EaseOut : EasingMode.EaseIn },
                FillBehavior = FillBehavior.Stop
            });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(fromScaleY, toScale, duration)
            {
                EasingFunction = new CubicEase { EasingMode = entering ? EasingMode.EaseOut : EasingMode.EaseIn },
                FillBehavior = FillBehavior.Stop
            });
        }
    }

    /// <summary>
    /// Reads the effective value, including any animation, removes the animation, and stores that
    /// value locally. The next animation can then start from the visible position without a jump.
    /// It works only with double-valued properties because of the cast.
    /// </summary>
    private static double StopAndReadCurrentValue(DependencyObject target, DependencyProperty property)
    {
        var currentValue = (double)target.GetValue(property);
        if (target is UIElement element)
        {
            element.BeginAnimation(property, null);
        }
        else if (target is Animatable animatable)
        {
            animatable.BeginAnimation(property, null);
        }

        target.SetValue(property, currentValue);
        return currentValue;
    }

    private void ResetPanelMotion(FrameworkElement overlay)
    {
        // Overlays without a mapped panel have no transforms to reset.
        var panel = GetOverlayPanel(overlay);
        if (panel is null)
        {
            return;
        }

        if (FindTranslateTransform(panel.RenderTransform) is { } translate)
        {
            translate.BeginAnimation(TranslateTransform.XProperty, null);
            translate.BeginAnimation(TranslateTransform.YProperty, null);
            translate.X = 0;
            translate.Y = 0;
        }

        if (FindScaleTransform(panel.RenderTransform) is { } scale)
        {
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            scale.ScaleX = 1;
            scale.ScaleY = 1;
        }
    }

    /// <summary>
    /// Rising fades ease out and falling fades ease in. HoldEnd keeps the end value until the
    /// animation is explicitly cleared.
    /// </summary>
    private static DoubleAnimation CreateOverlayOpacityAnimation(double from, double to, TimeSpan duration) =>
        new(from, to, duration)
        {
            EasingFunction = new CubicEase { EasingMode = to > from ? EasingMode.EaseOut : EasingMode.EaseIn },
            FillBehavior = FillBehavior.HoldEnd
        };

    /// <summary>
    /// Clears opacity animations and translate/scale motion on every overlay and its panel, and
    /// resets them to opacity 1 and identity transforms. Used when motion is switched off.
    /// </summary>
    private void ResetOverlayMotion()
    {
        foreach (UIElement element in new UIElement[]
                 {
                     SettingsOverlay, HelpOverlay, ScanLocationPickerOverlay, AiSetupOverlay, ScanReportOverlay,
                     ScanNavigationNoticeOverlay, ExplorerGuideOverlay, SettingsPanel, HelpPanel,
                     LocationPickerTarget, AiSetupPanel, ScanReportPanel, ScanNavigationNoticePanel,
                     GuideInstructionCard
                 })
        {
            element.BeginAnimation(UIElement.OpacityProperty, null);
            element.Opacity = 1;
            if (element is not FrameworkElement frameworkElement)
            {
                continue;
            }

            if (FindTranslateTransform(frameworkElement.RenderTransform) is { } translate)
            {
                translate.BeginAnimation(TranslateTransform.XProperty, null);
                translate.BeginAnimation(TranslateTransform.YProperty, null);
                translate.X = 0;
                translate.Y = 0;
            }

            if (FindScaleTransform(frameworkElement.RenderTransform) is { } scale)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                scale.ScaleX = 1;
                scale.ScaleY = 1;
            }
        }
    }

    /// <summary>
    /// For a TransformGroup the first child of the type is used. Other transforms are not searched.
    /// </summary>
    private static TranslateTransform? FindTranslateTransform(Transform? transform) =>
        transform is TransformGroup group
            ? group.Children.OfType<TranslateTransform>().FirstOrDefault()
            : transform as TranslateTransform;

    private static ScaleTransform? FindScaleTransform(Transform? transform) =>
        transform is TransformGroup group
            ? group.Children.OfType<ScaleTransform>().FirstOrDefault()
            : transform as ScaleTransform;

    private void ExplorerGuideOverlay_OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateExplorerGuideLayout(animateCard: false);
    }

    /// <summary>
    /// Places the guide's cut-out over the current step's target. Four rectangles cover everything
    /// except the target's bounds, and a ring is drawn 5 px outside them. If the target is hidden,
    /// unmeasured or off the canvas, the whole surface is covered instead.
    /// </summary>
    private void UpdateExplorerGuideLayout(bool animateCard)
    {
        // Step 1 points at the location picker. The picker gets 180 px of bottom margin and the
        // instruction card becomes up to 660 px wide and centred; other steps use a 460 px
        // left-aligned card.
        var isLocationStep = DataContext is MainWindowViewModel { IsExplorerGuideOpen: true, ExplorerGuideStep: 1 };
        LocationPickerTarget.Margin = isLocationStep
            ? new Thickness(WorkAreaMargin, 16, WorkAreaMargin, 180)
            : new Thickness(WorkAreaMargin);
        GuideInstructionCard.MaxWidth = isLocationStep ? 660 : 460;
        // Card width on step 1 is the overlay width minus 56, held between 280 and 660. An 800 px
        // overlay gives min(660, 744) = 660, and a 300 px overlay gives max(280, 244) = 280.
        GuideInstructionCard.Width = isLocationStep
            ? Math.Min(660, Math.Max(280, ExplorerGuideOverlay.ActualWidth - 56))
            : 460;
        GuideInstructionCard.HorizontalAlignment = isLocationStep
            ? System.Windows.HorizontalAlignment.Center
            : System.Windows.HorizontalAlignment.Left;

        // Guide closed: the ring is reset to its resting opacity, and the step tracking is cleared
        // so the pulse restarts next time.
        if (DataContext is not MainWindowViewModel { IsExplorerGuideOpen: true } viewModel)
        {
            GuideFocusRing.BeginAnimation(UIElement.OpacityProperty, null);
            GuideFocusRing.Opacity = 0.9;
            _lastExplorerGuideStep = -1;
            _lastExplorerGuideMotionEnabled = null;
            return;
        }

        var target = GetExplorerGuideTarget(viewModel);
        // Zero sizes mean the target or canvas has not been laid out, and no hole can be computed.
        if (!target.IsVisible ||
            target.ActualWidth <= 0 ||
            target.ActualHeight <= 0 ||
            GuideMaskCanvas.ActualWidth <= 0 ||
            GuideMaskCanvas.ActualHeight <= 0)
        {
            CoverGuideSurface();
            return;
        }

        Rect targetBounds;
        try
        {
            // TransformToVisual throws InvalidOperationException when the two elements share no
            // visual ancestor, for example while the target is detached.
            var transform = target.TransformToVisual(ExplorerGuideOverlay);
            targetBounds = new Rect(
                transform.Transform(new Point(0, 0)),
                transform.Transform(new Point(target.ActualWidth, target.ActualHeight)));
        }
        catch (InvalidOperationException)
        {
            CoverGuideSurface();
            return;
        }

        // Clipped to the canvas. A target wholly outside it leaves an empty rect, and the surface
        // is fully covered.
        targetBounds.Intersect(new Rect(0, 0, GuideMaskCanvas.ActualWidth, GuideMaskCanvas.ActualHeight));
        if (targetBounds.IsEmpty)
        {
            CoverGuideSurface();
            return;
        }

        // For a 1000×600 canvas and a target from (100,50) to (300,90): top is 1000×50, left is
        // 100×40 at y 50, right is 700×40 starting at x 300, bottom is 1000×510 starting at y 90.
        SetGuideMask(GuideMaskTop, 0, 0, GuideMaskCanvas.ActualWidth, targetBounds.Top);
        SetGuideMask(GuideMaskLeft, 0, targetBounds.Top, targetBounds.Left, targetBounds.Height);
        SetGuideMask(
            GuideMaskRight,
            targetBounds.Right,
            targetBounds.Top,
            GuideMaskCanvas.ActualWidth - targetBounds.Right,
            targetBounds.Height);
        SetGuideMask(
            GuideMaskBottom,
            0,
            targetBounds.Bottom,
            GuideMaskCanvas.ActualWidth,
            GuideMaskCanvas.ActualHeight - targetBounds.Bottom);
        GuideFocusRing.Width = targetBounds.Width + 10;
        GuideFocusRing.Height = targetBounds.Height + 10;
        Canvas.SetLeft(GuideFocusRing, targetBounds.Left - 5);
        Canvas.SetTop(GuideFocusRing, targetBounds.Top - 5);

        // The pulsing ring is restarted only when the step or the motion setting changes. Plain
        // resizes move the ring without resetting its pulse.
        var stepChanged = _lastExplorerGuideStep != viewModel.ExplorerGuideStep;
        var motionChanged = _lastExplorerGuideMotionEnabled != viewModel.IsViewportMotionEnabled;
        if (stepChanged || motionChanged)
        {
            GuideFocusRing.BeginAnimation(UIElement.OpacityProperty, null);
            if (viewModel.IsViewportMotionEnabled)
            {
                GuideFocusRing.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation
                {
                    From = 0.74,
                    To = 0.96,
                    Duration = TimeSpan.FromMilliseconds(1250),
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever
                });
            }
            else
            {
                GuideFocusRing.Opacity = 0.9;
            }

            _lastExplorerGuideStep = viewModel.ExplorerGuideStep;
            _lastExplorerGuideMotionEnabled = viewModel.IsViewportMotionEnabled;
        }

        // The card fades in only for step changes with motion enabled. Otherwise it is shown at
        // full opacity at once.
        var fadeInCard = viewModel.IsViewportMotionEnabled && animateCard;
        GuideInstructionCard.BeginAnimation(UIElement.OpacityProperty, null);
        GuideInstructionCard.Opacity = fadeInCard ? 0 : 1;
        if (fadeInCard)
        {
            GuideInstructionCard.BeginAnimation(
                UIElement.OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(240)));
        }
    }

    /// <summary>
    /// Covers the whole surface with the top rectangle and shrinks the others to zero. It also
    /// hides the ring and clears step tracking so the pulse restarts once a target can be shown.
    /// </summary>
    private void CoverGuideSurface()
    {
        var width = GuideMaskCanvas.ActualWidth;
        var height = GuideMaskCanvas.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            return;
        }

        SetGuideMask(GuideMaskTop, 0, 0, width, height);
        SetGuideMask(GuideMaskLeft, 0, 0, 0, 0);
        SetGuideMask(GuideMaskRight, width, 0, 0, 0);
        SetGuideMask(GuideMaskBottom, 0, height, 0, 0);
        GuideFocusRing.BeginAnimation(UIElement.OpacityProperty, null);
        GuideFocusRing.Opacity = 0;
        _lastExplorerGuideStep = -1;
        _lastExplorerGuideMotionEnabled = null;
    }

    /// <summary>
    /// Step 0 is the new-scan button and step 1 the location picker. Any other step value targets
    /// the focus-mode toggle.
    /// </summary>
    private FrameworkElement GetExplorerGuideTarget(MainWindowViewModel viewModel) =>
        viewModel.ExplorerGuideStep switch
        {
            0 => NewScanButton,
            1 => LocationPickerTarget,
            _ => FocusModeToggleButton
        };

    /// <summary>
    /// Returns the top-most open modal in the same order that Escape closes them: report, notice,
    /// picker, AI setup, help, settings.
    /// </summary>
    private FrameworkElement? GetActiveModalPanel(MainWindowViewModel viewModel)
    {
        if (viewModel.IsScanReportOpen)
        {
            return ScanReportPanel;
        }
        if (viewModel.IsScanNavigationNoticeOpen)
        {
            return ScanNavigationNoticePanel;
        }
        if (viewModel.IsScanLocationPickerOpen)
        {
            return LocationPickerTarget;
        }
        if (viewModel.IsAiSetupOpen)
        {
            return AiSetupPanel;
        }
        if (viewModel.IsHelpOpen)
        {
            return HelpPanel;
        }
        return viewModel.IsSettingsOpen ? SettingsPanel : null;
    }

    /// <summary>
    /// The element itself counts as a match. Visuals are walked through visual parents and other
    /// elements through logical parents.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        for (var current = element; current is not null; current = GetParentElement(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    private static DependencyObject? GetParentElement(DependencyObject element) =>
        element is Visual
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    /// <summary>
    /// Depth-first search of the visual tree. It returns the first combo box whose drop-down is
    /// open, or null.
    /// </summary>
    private static ComboBox? FindOpenComboBox(DependencyObject root)
    {
        if (root is ComboBox { IsDropDownOpen: true } comboBox)
        {
            return comboBox;
        }

        if (root is not Visual)
        {
            return null;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            if (FindOpenComboBox(VisualTreeHelper.GetChild(root, index)) is { } openComboBox)
            {
                return openComboBox;
            }
        }

        return null;
    }

    /// <summary>
    /// Focuses the first focusable, tab-stop element in visual-tree order. Does nothing if the
    /// panel has none.
    /// </summary>
    private static void FocusFirstModalControl(FrameworkElement panel)
    {
        var focusable = new List<UIElement>();
        CollectFocusableElements(panel, focusable);
        focusable.FirstOrDefault()?.Focus();
    }

    /// <summary>
    /// Moves focus into a modal when one opens and back out when the last one closes. Skipped while
    /// the guide is open, since the guide manages focus itself. Focus is saved only when going from
    /// no modal to a modal, so moving from one modal to another keeps the original element.
    /// </summary>
    private void SynchronizeModalFocus(MainWindowViewModel viewModel)
    {
        if (viewModel.IsExplorerGuideOpen)
        {
            return;
        }

        var panel = GetActiveModalPanel(viewModel);
        if (panel == _activeModalPanel)
        {
            return;
        }

        if (panel is not null)
        {
            if (_activeModalPanel is null)
            {
                _focusBeforeModal = Keyboard.FocusedElement;
            }

            _activeModalPanel = panel;
            // Deferred to Input priority so the panel is visible and focusable. The check is
            // repeated in case the tab or modal changed before the callback runs.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (DataContext == viewModel && GetActiveModalPanel(viewModel) == panel)
                {
                    FocusFirstModalControl(panel);
                }
            });
            return;
        }

        _activeModalPanel = null;
        var previous = _focusBeforeModal;
        _focusBeforeModal = null;
        // Restores focus only if the same tab is still shown, no modal has reopened and the guide
        // has not opened meanwhile.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (DataContext == viewModel &&
                GetActiveModalPanel(viewModel) is null &&
                !viewModel.IsExplorerGuideOpen)
            {
                RestoreFocus(previous);
            }
        });
    }

    /// <summary>
    /// A guide focus session starts when the guide opens and ends when it closes. Focus before the
    /// guide is captured once per session, never while RestoreFocus is moving focus, and is
    /// restored when the session ends.
    /// </summary>
    private void SynchronizeExplorerGuideFocus(MainWindowViewModel? viewModel)
    {
        if (viewModel is null)
        {
            return;
        }

        if (viewModel.IsExplorerGuideOpen)
        {
            if (!_isExplorerGuideFocusSession && !_isRestoringGuideFocus)
            {
                _focusBeforeExplorerGuide = Keyboard.FocusedElement;
                _isExplorerGuideFocusSession = true;
            }

            // After the guide opens, focus outside the allowed elements is moved to the Skip
            // button.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (viewModel.IsExplorerGuideOpen &&
                    !IsAllowedExplorerGuideFocus(Keyboard.FocusedElement as DependencyObject, viewModel))
                {
                    SkipGuideButton.Focus();
                }
            });
            return;
        }

        if (!_isExplorerGuideFocusSession)
        {
            return;
        }

        var previousFocus = _focusBeforeExplorerGuide;
        _focusBeforeExplorerGuide = null;
        _isExplorerGuideFocusSession = false;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => RestoreFocus(previousFocus));
    }

    /// <summary>
    /// Cycles Tab focus among the guide's candidates, which always end with the checkbox and then
    /// Skip. For [target, checkbox, Skip]: Shift+Tab on target goes to Skip, Tab on Skip goes to
    /// target, and Shift+Tab on Skip goes to the checkbox (Count - 2). Focus outside the list goes
    /// to the first candidate, or to Count - 2 when reversing.
    /// </summary>
    private void MoveExplorerGuideFocus(MainWindowViewModel viewModel, bool reverse)
    {
        var candidates = GetExplorerGuideFocusCandidates(viewModel);
        if (candidates.Count == 0)
        {
            SkipGuideButton.Focus();
            return;
        }

        var focused = Keyboard.FocusedElement as DependencyObject;
        var index = candidates.FindIndex(candidate => candidate == focused);
        if (index < 0)
        {
            candidates[reverse && candidates.Count > 1 ? candidates.Count - 2 : 0].Focus();
            return;
        }

        if (candidates[index] == SkipGuideButton)
        {
            (reverse && candidates.Count > 1 ? candidates[candidates.Count - 2] : candidates[0]).Focus();
            return;
        }

        if (reverse)
        {
            (index == 0 ? SkipGuideButton : candidates[index - 1]).Focus();
            return;
        }

        (index + 1 >= candidates.Count ? SkipGuideButton : candidates[index + 1]).Focus();
    }

    /// <summary>
    /// The step's target comes first if it can take focus. On step 1 the picker's focusable
    /// descendants follow, and Distinct drops a duplicate when the target itself was also
    /// collected. The checkbox and Skip are appended last.
    /// </summary>
    private List<UIElement> GetExplorerGuideFocusCandidates(MainWindowViewModel viewModel)
    {
        var target = GetExplorerGuideTarget(viewModel);
        var candidates = new List<UIElement>();
        if (IsFocusableTarget(target))
        {
            candidates.Add(target);
        }

        if (viewModel.ExplorerGuideStep == 1)
        {
            CollectFocusableElements(LocationPickerTarget, candidates);
            candidates = candidates.Distinct().ToList();
        }

        candidates.Add(GuideDoNotShowAgainCheckBox);
        candidates.Add(SkipGuideButton);
        return candidates;
    }

    private static bool IsFocusableTarget(UIElement element)
    {
        // Controls use their own IsTabStop. Other elements use the attached
        // KeyboardNavigation.IsTabStop.
        var isTabStop = element is Control control
            ? control.IsTabStop
            : KeyboardNavigation.GetIsTabStop(element);
        return element.IsVisible && element.IsEnabled && element.Focusable && isTabStop;
    }

    /// <summary>
    /// Pre-order walk over the visual tree. A focusable element is added and its children are still
    /// searched, so nested focusable controls are included too.
    /// </summary>
    private static void CollectFocusableElements(DependencyObject root, ICollection<UIElement> results)
    {
        if (root is not Visual)
        {
            return;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is UIElement element && IsFocusableTarget(element))
            {
                results.Add(element);
            }
            CollectFocusableElements(child, results);
        }
    }

    /// <summary>
    /// Focus is allowed on the Skip button itself, anywhere inside the checkbox, or anywhere inside
    /// the current step's target.
    /// </summary>
    private bool IsAllowedExplorerGuideFocus(DependencyObject? focused, MainWindowViewModel viewModel) =>
        focused == SkipGuideButton ||
        IsDescendantOf(focused, GuideDoNotShowAgainCheckBox) ||
        IsDescendantOf(focused, GetExplorerGuideTarget(viewModel));

    /// <summary>
    /// True when child is the ancestor itself. A null child returns false.
    /// </summary>
    private static bool IsDescendantOf(DependencyObject? child, DependencyObject ancestor)
    {
        for (var current = child; current is not null; current = GetParentElement(current))
        {
            if (current == ancestor)
            {
                return true;
            }
        }

        return false;
    }

    private void KeepExplorerGuideFocusInside(MainWindowViewModel viewModel)
    {
        // Allowed focus stays where it is. Otherwise the check is repeated after pending input and
        // focus falls back to Skip.
        if (IsAllowedExplorerGuideFocus(Keyboard.FocusedElement as DependencyObject, viewModel))
        {
            return;
        }

        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (viewModel.IsExplorerGuideOpen &&
                !IsAllowedExplorerGuideFocus(Keyboard.FocusedElement as DependencyObject, viewModel))
            {
                SkipGuideButton.Focus();
            }
        });
    }

    /// <summary>
    /// Fallback chain: the saved element if it is still visible, enabled, hit-testable and
    /// focusable and accepts focus; otherwise the new-scan button; otherwise the treemap. The flag
    /// stays set for the whole call, even on exceptions, so SynchronizeExplorerGuideFocus does not
    /// start a new capture.
    /// </summary>
    private void RestoreFocus(IInputElement? previousFocus)
    {
        _isRestoringGuideFocus = true;
        try
        {
            if (previousFocus is UIElement { IsVisible: true, IsEnabled: true, IsHitTestVisible: true, Focusable: true } element &&
                element.Focus())
            {
                return;
            }

            if (NewScanButton.IsVisible && NewScanButton.IsEnabled)
            {
                NewScanButton.Focus();
                return;
            }

            if (TreemapView.IsVisible)
            {
                TreemapView.Focus();
            }
        }
        finally
        {
            _isRestoringGuideFocus = false;
        }
    }

    private static void SetGuideMask(Rectangle rectangle, double left, double top, double width, double height)
    {
        Canvas.SetLeft(rectangle, left);
        Canvas.SetTop(rectangle, top);
        // Negative sizes are clamped to zero, for example when the target reaches past the canvas
        // edge.
        rectangle.Width = Math.Max(0, width);
        rectangle.Height = Math.Max(0, height);
    }

    /// <summary>
    /// Swaps the theme resource dictionary. The id is normalized first, and an unchanged id returns
    /// at once. The new dictionary is added to the window, to the usage tooltip and to the home
    /// landing, which also receives the reduce-motion setting.
    /// </summary>
    private void ApplyTheme(string? themeId)
    {
        var normalizedThemeId = ThemeCatalog.Normalize(themeId);
        if (string.Equals(_appliedThemeId, normalizedThemeId, StringComparison.Ordinal))
        {
            return;
        }

        var dictionaries = Resources.MergedDictionaries;
        // Iterates backwards so RemoveAt does not shift entries not yet checked. Every earlier
        // theme dictionary is removed, not just the first one found.
        for (var index = dictionaries.Count - 1; index >= 0; index--)
        {
            if (dictionaries[index].Source?.OriginalString
                    .Contains("/Resources/Themes/Theme", StringComparison.OrdinalIgnoreCase) == true)
            {
                dictionaries.RemoveAt(index);
            }
        }

        var themeUri = new Uri(
            "pack://application:,,,/DiskLens.App;component/" + ThemeCatalog.GetDictionaryPath(normalizedThemeId),
            UriKind.Absolute);
        dictionaries.Add(new ResourceDictionary { Source = themeUri });
        // The usage tooltip lives in its own popup tree and needs the theme separately.
        if (AiUsageInfoButton?.ToolTip is ToolTip usageToolTip)
        {
            usageToolTip.Resources.MergedDictionaries.Clear();
            usageToolTip.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = themeUri });
        }

        _appliedThemeId = normalizedThemeId;
        if (HomeLanding is not null)
        {
            HomeLanding.ApplyTheme(
                normalizedThemeId,
                DataContext is MainWindowViewModel { IsReduceMotionEnabled: true });
        }
    }

    private void ScrollAnalysisResultsToTop()
    {
        // The ListBox's ScrollViewer sits inside its template, so the first ScrollViewer found in
        // a depth-first search is used.
        FindVisualChild<ScrollViewer>(AnalysisResultsListBox)?.ScrollToTop();
    }

    private void ScrollSelectedDetailsToTop()
    {
        SelectedDetailsScrollViewer.ScrollToTop();
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of the type in pre-order. The root
    /// itself is not tested.
    /// </summary>
    private static TChild? FindVisualChild<TChild>(DependencyObject? root) where TChild : DependencyObject
    {
        if (root is null)
        {
            return null;
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is TChild match)
            {
                return match;
            }

            if (FindVisualChild<TChild>(child) is { } nested)
            {
                return nested;
            }
        }

        return null;
    }

    private void UsageInfo_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { ToolTip: ToolTip tooltip } button)
        {
            // Clicking toggles the tooltip open or closed, anchored to the button, so it works
            // without hovering.
            tooltip.PlacementTarget = button;
            tooltip.IsOpen = !tooltip.IsOpen;
        }
    }

    /// <summary>
    /// Shows the AI submission preview as a modal dialog on the UI thread and returns true only if
    /// the user confirms and no cancellation arrived. The answer is false at once if already
    /// cancelled or the window is not loaded. Cancellation during the dialog closes it.
    /// </summary>
    private async Task<bool> ConfirmAiSubmissionAsync(
        AiAnalysisSubmissionPreview preview,
        CancellationToken cancellationToken)
    {
        return await Dispatcher.InvokeAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested || !IsLoaded)
            {
                return false;
            }

            var themeId = (DataContext as MainWindowViewModel)?.SelectedThemeId ?? ThemeCatalog.DefaultThemeId;

            var dialog = new AiAnalysisConfirmationWindow(preview, themeId)
            {
                Owner = this
            };

            // The registration is disposed when the dialog returns, so a cancellation after that
            // no longer tries to close it.
            using var cancellationRegistration = cancellationToken.Register(() =>
            {
                // The callback may run on thread-pool thread. Marshal onto the
                // Dispatcher thread before touching WPF STA objects.
                Dispatcher.BeginInvoke(() =>
                {
                    if (dialog.IsVisible)
                    {
                        dialog.Close();
                    }
                });
            });

            // A dialog closed by cancellation yields false even if it reported true.
            return dialog.ShowDialog() == true && !cancellationToken.IsCancellationRequested;
        });
    }

    private async Task<bool> ConfirmBudgetContinuationAsync(
        long maximumTokens,
        int unfinishedCount,
        CancellationToken cancellationToken)
    {
        // Same pattern as the submission prompt: UI-thread marshaling, an early false when
        // cancelled or not loaded, and a cancellation re-check after the dialog.
        return await Dispatcher.InvokeAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested || !IsLoaded)
            {
                return false;
            }

            // The counts are formatted with thousands separators (N0), for example 12,345, before
            // the message is localized.
            var message = L.F(
                $"本次预算不足，仍有 {unfinishedCount:N0} 项未完成。是否再开一轮，按当前最大 Token 上限 {maximumTokens:N0} Token 继续分析？已完成结果会从本地缓存复用。每轮都会使用一整份当前预算，累计用量可能超过单轮上限。上次超时或异常返回的请求是否已计费无法确认，重试可能重复计费。");
            // Both the prompt text and the buttons follow the window language.
            return LocalizedMessageBox.Show(
                this,
                message,
                L.T("继续未完成分析"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.No) == MessageBoxResult.Yes &&
                   !cancellationToken.IsCancellationRequested;
        });
    }

    /// <summary>
    /// Cancelled when the window closes. This ends the startup delay and any in-flight refresh.
    /// </summary>
    private readonly CancellationTokenSource _announcementLifetime = new();

    private void InitializeAnnouncements()
    {
        // Runs once, and only when a SharedRuntime has been supplied. It is called from Loaded and
        // again from the announcements button.
        if (_announcementStore is not null || SharedRuntime is null)
        {
            return;
        }
        // The cache file lives next to the shared-knowledge store data.
        _announcementStore = new AnnouncementStore(
            SharedRuntime.Client,
            System.IO.Path.Combine(SharedRuntime.Store.StorageDirectory, "announcements-cache.json"));
        _announcementStore.Changed += Announcements_OnChanged;

        _ = RefreshAnnouncementsAtStartupAsync();
        // Polls every minute. Ticks while the window is hidden are skipped.
        _announcementTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _announcementTimer.Tick += async (_, _) =>
        {
            // Only refresh while the window is shown.
            if (IsVisible)
            {
                await RefreshAnnouncementsInBackgroundAsync();
            }
        };
        _announcementTimer.Start();
        // On close: marks the feature closed, stops polling, cancels pending work, unsubscribes,
        // and closes an open announcements window.
        Closed += (_, _) =>
        {
            _announcementsClosed = true;
            _announcementTimer.Stop();
            _announcementLifetime.Cancel();
            _announcementStore.Changed -= Announcements_OnChanged;
            _announcementsWindow?.Close();
        };
    }

    private async Task RefreshAnnouncementsAtStartupAsync()
    {
        try
        {
            // Loads the cached announcements first, then waits two seconds before the network
            // refresh.
            await _announcementStore!.InitializeAsync(_announcementLifetime.Token);
            // A short pause keeps the network refresh off the startup path.
            await Task.Delay(TimeSpan.FromSeconds(2), _announcementLifetime.Token);
            // Cancellation is swallowed only when it comes from the window's lifetime token. Other
            // cancellations still surface.
            await RefreshAnnouncementsInBackgroundAsync();
        }
        catch (OperationCanceledException) when (_announcementLifetime.IsCancellationRequested)
        {
        }
    }

    private bool _announcementsClosed;
    private bool _announcementRefreshRunning;

    private async Task RefreshAnnouncementsInBackgroundAsync()
    {
        // Single-flight: a tick that arrives while another refresh is still awaiting returns at
        // once. Nothing runs after close or before the store exists.
        if (_announcementRefreshRunning || _announcementsClosed || _announcementStore is null)
        {
            return;
        }
        _announcementRefreshRunning = true;
        try
        {
            await _announcementStore.RefreshAsync(_announcementLifetime.Token);
        }
        catch (OperationCanceledException) when (_announcementLifetime.IsCancellationRequested)
        {
        }
        finally
        {
            _announcementRefreshRunning = false;
        }
    }

    /// <summary>
    /// The store's Changed event may be raised off the UI thread. The dot update is marshaled to
    /// the dispatcher, and closed is checked both before queuing and when the update runs.
    /// </summary>
    private void Announcements_OnChanged(object? sender, EventArgs e)
    {
        void Apply()
        {
            if (!_announcementsClosed)
            {
                // The unread dot is shown only when the store reports unread items. A missing
                // store hides it.
                AnnouncementUnreadDot.Visibility = _announcementStore?.HasUnread == true
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        if (_announcementsClosed)
        {
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            Apply();
        }
        else
        {
            _ = Dispatcher.InvokeAsync(Apply);
        }
    }

    private void Announcements_OnClick(object sender, RoutedEventArgs e)
    {
        // The store may not exist yet if the icon is clicked right after launch.
        InitializeAnnouncements();
        if (_announcementStore is null)
        {
            return;
        }
        // Only one announcements window at a time. A second click activates the open one, and its
        // Closed handler clears the reference.
        if (_announcementsWindow is not null)
        {
            _announcementsWindow.Activate();
            return;
        }
        var themeId = (DataContext as MainWindowViewModel)?.SelectedThemeId ?? ThemeCatalog.DefaultThemeId;
        _announcementsWindow = new AnnouncementsWindow(_announcementStore, themeId)
        {
            Owner = this
        };
        _announcementsWindow.Closed += (_, _) => _announcementsWindow = null;
        _announcementsWindow.Show();
    }

    private void RepositoryIssues_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Handled first so the hyperlink never navigates by itself. The browser is given a fixed
        // address, and a failure shows it as text.
        e.Handled = true;
        try
        {
            // Always open the fixed issues page rather than the link's own address.
            Process.Start(new ProcessStartInfo(
                "https://github.com/sample-owner/Disklens/issues")
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            MessageBox.Show(
                this,
                L.T("暂时无法打开浏览器，请访问 github.com/sample-owner/Disklens/issues。"),
                L.T("帮助"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Builds the header's support button in code. It needs the header's child to be a DockPanel,
    /// and otherwise adds nothing. Failure to load the image leaves the bitmap null, and the click
    /// then shows an error message instead.
    /// </summary>
    private void InitializeOfficialDistribution()
    {
        if (AppHeader.Child is not DockPanel headerPanel)
        {
            return;
        }

        try
        {
            _officialRewardBitmap = LoadOfficialRewardImage();
        }
        catch (Exception)
        {
            _officialRewardBitmap = null;
        }

        var support = new Button
        {
            Name = "OfficialSupportButton",
            MinWidth = 0,
            MinHeight = 40,
            Margin = new Thickness(10, 0, 0, 0),
            Padding = new Thickness(12, 8, 12, 8)
        };
        support.SetResourceReference(StyleProperty, "SubtleButtonStyle");
        // Button text and accessible name follow the current language and are rebuilt whenever the
        // language changes.
        void ApplyText()
        {
            support.Content = L.IsEnglish ? "Support" : "为爱发电";
            support.ToolTip = L.IsEnglish ? "Show the author's support QR code" : "查看作者赞赏码";
            AutomationProperties.SetName(support, support.Content.ToString());
        }
        ApplyText();
        // The language event is static; unsubscribe when the window closes.
        EventHandler languageChanged = (_, _) =>
        {
            // The static language event may fire while the app shuts down, so nothing is queued
            // once dispatcher shutdown has begun.
            if (!Dispatcher.HasShutdownStarted)
            {
                _ = Dispatcher.InvokeAsync(ApplyText);
            }
        };
        L.LanguageChanged += languageChanged;
        Closed += (_, _) => L.LanguageChanged -= languageChanged;
        support.Click += (_, _) => ShowOfficialRewardImage();
        DockPanel.SetDock(support, Dock.Right);
        // Inserted as the first child with Dock.Right. DockPanel docks children in order, so it
        // takes the far right edge.
        headerPanel.Children.Insert(0, support);
    }

    /// <summary>
    /// Fits the window into the current work area and centres it. MinWidth/MinHeight are only ever
    /// lowered, toward the work area size minus twice the margin and never below 920×560. Width and
    /// height are clamped between that minimum and the work area minus one margin.
    /// </summary>
    private void ConfigureInitialWindowBounds()
    {
        var workArea = SystemParameters.WorkArea;
        if (workArea.Width <= 0 || workArea.Height <= 0)
        {
            return;
        }

        // For a 1000 px wide work area and MinWidth 1200: minimum = min(1200, max(920, 952)) =
        // 952, maximum = max(952, 976) = 976. Width ends up between 952 and 976, and Left = (1000
        // - Width) / 2.
        var minimumWidth = Math.Min(MinWidth, Math.Max(MinimumUsableWidth, workArea.Width - WorkAreaMargin * 2));
        var minimumHeight = Math.Min(MinHeight, Math.Max(MinimumUsableHeight, workArea.Height - WorkAreaMargin * 2));
        var maximumWidth = Math.Max(minimumWidth, workArea.Width - WorkAreaMargin);
        var maximumHeight = Math.Max(minimumHeight, workArea.Height - WorkAreaMargin);

        MinWidth = minimumWidth;
        MinHeight = minimumHeight;
        Width = Math.Clamp(Width, minimumWidth, maximumWidth);
        Height = Math.Clamp(Height, minimumHeight, maximumHeight);
        // Math.Max(0, ...) keeps the window's top-left corner inside the work area when the window
        // is larger than it.
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
    }

    /// <summary>
    /// Compared with the uppercase hex that Convert.ToHexString returns for the SHA-256 of the
    /// embedded image bytes.
    /// </summary>
    private const string OfficialRewardImageHash = "B2E501F8E24F1340CB62F81443403BEBC076AAD3B176F34DCAE9549A4E981DBD";
    private BitmapSource? _officialRewardBitmap;

    /// <summary>
    /// Throws InvalidDataException if the resource is missing or its SHA-256 differs from the
    /// constant.
    /// </summary>
    private static BitmapSource LoadOfficialRewardImage()
    {
        // The embedded image is only accepted if it matches the expected hash.
        using var resourceStream = typeof(MainWindow).Assembly
            .GetManifestResourceStream("DiskLens.OfficialSupport.Image")
            ?? throw new InvalidDataException();
        using var memory = new MemoryStream();
        resourceStream.CopyTo(memory);
        var imageBytes = memory.ToArray();
        if (Convert.ToHexString(SHA256.HashData(imageBytes)) != OfficialRewardImageHash)
        {
            throw new InvalidDataException();
        }

        using var stream = new MemoryStream(imageBytes, writable: false);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the memory stream can be disposed when
        // the method returns. Freezing makes the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    private void ShowOfficialRewardImage()
    {
        try
        {
            // A null bitmap, meaning loading failed, throws into the catch below, which shows a
            // message instead of an empty window.
            var image = new Image
            {
                Source = _officialRewardBitmap ?? throw new InvalidDataException(),
                Stretch = Stretch.Uniform,
                Margin = new Thickness(12)
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            AutomationProperties.SetName(image, L.IsEnglish ? "Author's support QR code" : "作者赞赏码");

            var workArea = SystemParameters.WorkArea;
            // Sized to at most 780×840 and 48 px smaller than the work area in each direction,
            // with 320×360 as the minimum.
            var dialog = new Window
            {
                Owner = this,
                Title = L.IsEnglish ? "Support DiskLens" : "为爱发电",
                Width = Math.Min(780, workArea.Width - 48),
                Height = Math.Min(840, workArea.Height - 48),
                MinWidth = 320,
                MinHeight = 360,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(25, 25, 25))
            };
            var panel = new DockPanel();
            var close = new Button
            {
                Content = L.IsEnglish ? "Close" : "关闭",
                IsCancel = true,
                Padding = new Thickness(18, 8, 18, 8),
                Margin = new Thickness(12, 0, 12, 12),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            };
            close.Click += (_, _) => dialog.Close();
            DockPanel.SetDock(close, Dock.Bottom);
            panel.Children.Add(close);
            panel.Children.Add(image);
            dialog.Content = panel;
            dialog.Loaded += (_, _) => close.Focus();
            dialog.ShowDialog();
        }
        catch (Exception)
        {
            MessageBox.Show(
                this,
                L.IsEnglish
                    ? "The support image could not be opened. Please use the official application package."
                    : "暂时无法打开赞赏码图片，请使用官方完整应用包。",
                L.IsEnglish ? "Support DiskLens" : "为爱发电",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Supplied by the creator of the window. While it is null, the shared-knowledge entry points,
    /// announcements and cache management do nothing.
    /// </summary>
    public SharedKnowledgeRuntime? SharedRuntime { get; set; }

    /// <summary>
    /// Backed by a dependency property so a coordinator can be supplied externally.
    /// EnsureUpdateCoordinator creates and owns one only when none is set.
    /// </summary>
    public UpdateCheckCoordinator? UpdateCoordinator
    {
        get => (UpdateCheckCoordinator?)GetValue(UpdateCoordinatorProperty);
        set => SetValue(UpdateCoordinatorProperty, value);
    }

    public static readonly DependencyProperty UpdateCoordinatorProperty =
        DependencyProperty.Register(nameof(UpdateCoordinator), typeof(UpdateCheckCoordinator), typeof(MainWindow));

    /// <summary>
    /// Offers the sharing window once per application version while sharing is off. The offer is
    /// recorded before the window opens, so closing it without enabling does not repeat it.
    /// </summary>
    internal async void StartSharedRecommendation()
    {
        // _sharedWindowOpen is shared with ShowSharedKnowledgeEntryAsync, so the automatic offer
        // and the manual entry can never open sharing windows at the same time.
        if (_sharedWindowOpen ||
            SharedRuntime is null ||
            DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        // The version string is the key for the once-per-version record. An assembly without a
        // version is treated as 1.1.0.
        var version = (typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 1, 0)).ToString();
        _sharedWindowOpen = true;
        try
        {
            // Offline, the offer waits for a later start, since enabling needs the service.
            if (NetworkFailureClassifier.IsNetworkUnavailable(
                    SharedRuntime.Endpoint.AbsoluteUri,
                    SharedRuntime.NetworkAvailability) ||
                !await SharedRuntime.Settings.ShouldRecommendAsync(version).ConfigureAwait(true))
            {
                return;
            }

            // Recorded before the dialog is shown, so closing it without enabling still counts as
            // offered for this version.
            await SharedRuntime.Settings.MarkRecommendedAsync(version).ConfigureAwait(true);
            // Preview and import callbacks are passed only when a scan root exists. The final true
            // marks this as the automatic offer, unlike the false passed by the manual entry.
            var enabled = new SharedKnowledgeWindow(
                SharedRuntime,
                viewModel.SelectedThemeId,
                viewModel.ScanRoot is null ? null : viewModel.PreviewSharedScopeAsync,
                viewModel.ScanRoot is null ? null : viewModel.ImportSharedHistoryAsync,
                true)
            {
                Owner = this
            }.ShowDialog();
            if (enabled == true)
            {
                await viewModel.RefreshSharedConsentAsync().ConfigureAwait(true);
                // The toast appears only if the store confirms sharing after the refresh, not
                // merely because the dialog returned true.
                if ((await SharedRuntime.Store.GetSnapshotAsync()).CanShare)
                {
                    ShowSharingEnabledToast();
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or InvalidDataException
                or System.Security.Cryptography.CryptographicException)
        {
            // The preferences could not be read or written; the offer is tried again next start.
        }
        finally
        {
            _sharedWindowOpen = false;
        }
    }

    private AnnouncementStore? _announcementStore;
    private AnnouncementsWindow? _announcementsWindow;
    private DispatcherTimer? _announcementTimer;

    /// <summary>
    /// Both the toolbar and settings buttons open the same entry flow.
    /// </summary>
    private async void SharedKnowledge_OnClick(object sender, RoutedEventArgs e) =>
        await ShowSharedKnowledgeEntryAsync();

    private async void SharedKnowledgeSettings_OnClick(
        object sender,
        RoutedEventArgs e) =>
        await ShowSharedKnowledgeEntryAsync();

    private async void RematchSharedExperience_OnClick(
        object sender,
        RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RematchCurrentSharedExperienceAsync();
        }
    }

    private void StopSharedExperienceLookup_OnClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            viewModel.StopSharedExperienceLookup();
        }
    }

    private async void RetrySharedExperienceLookup_OnClick(
        object sender, RoutedEventArgs e)
    {
        if (DataContext is MainWindowViewModel viewModel)
        {
            await viewModel.RetrySharedExperienceLookupAsync();
        }
    }

    private async void LocalAnalysisMemory_OnClick(object sender, RoutedEventArgs e)
    {
        if (SharedRuntime is null)
        {
            return;
        }
        try
        {
            // Shows the cache statistics and limits. Answering Yes clears the whole local cache;
            // the null argument is passed as is.
            var statistics = await SharedRuntime.Memory.GetStatisticsAsync();
            if (LocalizedMessageBox.Show(
                this,
                L.F($"{statistics}\n\n有效期 30 天；上限 20,000 条或 32 MiB。\n清理只移除本地分析缓存，不删除文件，也不撤回共享贡献。\n\n是否清理全部本地分析缓存？"),
                L.T("本地分析缓存"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Information,
                MessageBoxResult.None) == MessageBoxResult.Yes)
            {
                await SharedRuntime.Memory.ClearAsync(null);
            }
        }
        catch (Exception)
        {
            LocalizedMessageBox.Show(
                this,
                L.T("缓存管理暂时未完成，请稍后重试。"),
                L.T("本地分析缓存"),
                MessageBoxButton.OK,
                MessageBoxImage.None,
                MessageBoxResult.None);
        }
    }

    private bool _sharedWindowOpen;

    /// <summary>
    /// Manual entry: offline, the view model's offline handling runs and a message is shown. If
    /// sharing is already enabled, the disable window opens. Otherwise settings is closed and the
    /// enable window opens. The shared flag stops re-entry while any of these is open.
    /// </summary>
    private async Task ShowSharedKnowledgeEntryAsync()
    {
        if (_sharedWindowOpen ||
            SharedRuntime is null ||
            DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }
        _sharedWindowOpen = true;
        try
        {
            if (NetworkFailureClassifier.IsNetworkUnavailable(
                SharedRuntime.Endpoint.AbsoluteUri,
                SharedRuntime.NetworkAvailability))
            {
                await viewModel.HandleOfflineAsync(null);
                LocalizedMessageBox.Show(this, L.T("未联网，请联网后重试"),
                    L.T("文件用途经验共享"), MessageBoxButton.OK,
                    MessageBoxImage.Information, MessageBoxResult.None);
                return;
            }

            var consentSnapshot = await SharedRuntime
                .Store.GetSnapshotAsync().ConfigureAwait(true);
            // Already sharing, so the entry offers the disable window instead of the opt-in.
            if (consentSnapshot.CanShare)
            {
                new SharedKnowledgeDisableWindow(SharedRuntime, viewModel.SelectedThemeId)
                {
                    Owner = this
                }.ShowDialog();
                return;
            }

            // Settings is closed before the opt-in dialog, so the settings overlay is not left
            // open behind it.
            viewModel.IsSettingsOpen = false;
            var enabled = new SharedKnowledgeWindow(
                SharedRuntime,
                viewModel.SelectedThemeId,
                viewModel.ScanRoot is null
                    ? null
                    : viewModel.PreviewSharedScopeAsync,
                viewModel.ScanRoot is null
                    ? null
                    : viewModel.ImportSharedHistoryAsync,
                false)
            {
                Owner = this
            }.ShowDialog();
            if (enabled == true)
            {
                await viewModel.RefreshSharedConsentAsync().ConfigureAwait(true);
                var snapshot = await SharedRuntime.Store.GetSnapshotAsync();
                if (snapshot.CanShare)
                {
                    ShowSharingEnabledToast();
                }
            }
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            LocalizedMessageBox.Show(this, L.T("暂时无法读取功能设置，请稍后重试。"),
                L.T("文件用途经验共享"), MessageBoxButton.OK,
                MessageBoxImage.None, MessageBoxResult.None);
        }
        finally
        {
            _sharedWindowOpen = false;
        }
    }

    private DispatcherTimer? _sharingEnabledToastTimer;
    private UpdateCheckCoordinator? _ownedUpdateCoordinator;
    private HttpClient? _ownedUpdateHttpClient;

    /// <summary>
    /// Shows the toast for four seconds. The timer is created on first use, and each call restarts
    /// it, so the most recent toast always gets the full four seconds.
    /// </summary>
    private void ShowSharingEnabledToast()
    {
        SharingEnabledToastText.Text = L.T("文件用途经验共享已开启");
        SharingEnabledToast.Visibility = Visibility.Visible;
        if (_sharingEnabledToastTimer is null)
        {
            _sharingEnabledToastTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _sharingEnabledToastTimer.Tick += (_, _) =>
            {
                _sharingEnabledToastTimer.Stop();
                SharingEnabledToast.Visibility = Visibility.Collapsed;
            };
            // Registered once, together with the timer, so a closed window cannot have a pending
            // tick.
            Closed += (_, _) => _sharingEnabledToastTimer.Stop();
        }
        _sharingEnabledToastTimer.Stop();
        _sharingEnabledToastTimer.Start();
    }

    private async void CheckForUpdates_OnClick(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // A manual check. The coordinator decides how to report the result.
        await EnsureUpdateCoordinator().CheckAsync(manual: true).ConfigureAwait(true);
    }

    /// <summary>
    /// Prefers a coordinator supplied through the dependency property. Otherwise it creates one
    /// owned by this window once: an HttpClient that does not follow redirects, a preference store
    /// in the app data folder, and the assembly version (1.1.0 if missing). The owned instance is
    /// released when the window closes.
    /// </summary>
    private UpdateCheckCoordinator EnsureUpdateCoordinator()
    {
        if (UpdateCoordinator is { } supplied)
        {
            return supplied;
        }
        // The owned coordinator exists but the property was cleared, so it is reassigned rather
        // than recreated.
        if (_ownedUpdateCoordinator is { } owned)
        {
            UpdateCoordinator = owned;
            return owned;
        }

        _ownedUpdateHttpClient = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        });
        _ownedUpdateCoordinator = new UpdateCheckCoordinator(
            new ReleaseFeedClient(_ownedUpdateHttpClient),
            new UpdatePreferenceStore(AppDataDirectory.GetPath()),
            typeof(MainWindow).Assembly.GetName().Version ?? new Version(1, 1, 0));
        _ownedUpdateCoordinator.UpdateAvailable += OwnedUpdateCoordinator_OnUpdateAvailable;
        Closed += MainWindow_ReleaseOwnedUpdateServices;
        UpdateCoordinator = _ownedUpdateCoordinator;
        return _ownedUpdateCoordinator;
    }

    private void OwnedUpdateCoordinator_OnUpdateAvailable(
        object? sender, DiskLens.Core.Updates.ReleaseManifest release)
    {
        // Update prompts from the owned coordinator are dropped while the window is hidden.
        if (!IsVisible || sender is not UpdateCheckCoordinator coordinator)
        {
            return;
        }
        new UpdateAvailableWindow(release, coordinator)
        {
            Owner = this
        }.ShowDialog();
    }

    private void MainWindow_ReleaseOwnedUpdateServices(object? sender, EventArgs e)
    {
        // Unsubscribes itself first so it runs only once, then disposes the owned coordinator and
        // its HttpClient.
        Closed -= MainWindow_ReleaseOwnedUpdateServices;
        if (_ownedUpdateCoordinator is not null)
        {
            _ownedUpdateCoordinator.UpdateAvailable -= OwnedUpdateCoordinator_OnUpdateAvailable;
            _ownedUpdateCoordinator.Dispose();
            _ownedUpdateCoordinator = null;
        }
        _ownedUpdateHttpClient?.Dispose();
        _ownedUpdateHttpClient = null;
    }

    private void SafeCleanup_OnRequested(object sender, RoutedEventArgs e)
    {
        var themeId = (DataContext as MainWindowViewModel)?.SelectedThemeId ?? ThemeCatalog.DefaultThemeId;
        // Opens the cleanup window modally with a new service instance and the current theme.
        var window = new SafeCleanupWindow(new Services.SafeCleanup.SafeCleanupService(), themeId)
        {
            Owner = this
        };
        // After files are processed, every task tab, not only the active one, queues a refresh for
        // the affected paths.
        window.FilesProcessed += paths =>
        {
            // Processed files no longer match the scan trees; let every tab refresh them.
            if (_workspace is null)
            {
                return;
            }
            foreach (var tab in _workspace.TaskTabs)
            {
                tab.ViewModel.QueueCleanupRefresh(paths);
            }
        };
        window.ShowDialog();
    }
}
