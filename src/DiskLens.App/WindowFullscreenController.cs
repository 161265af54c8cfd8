using System.Windows;

namespace DiskLens.App;

/// <summary>
/// Switches a window between its normal frame and a borderless window covering the whole screen,
/// and restores the frame, state and bounds it had before.
/// </summary>
public sealed class WindowFullscreenController
{
    private readonly Window _window;
    private bool _isFullscreen;
    private WindowStyle _savedStyle;
    private ResizeMode _savedResizeMode;
    private WindowState _savedState;
    private Rect _savedBounds;

    public WindowFullscreenController(Window window)
    {
        _window = window;
    }

    /// <summary>
    /// Calling it again with the current mode does nothing.
    /// </summary>
    public void SetFullscreen(bool fullscreen)
    {
        if (fullscreen == _isFullscreen)
        {
            return;
        }

        _isFullscreen = fullscreen;
        if (fullscreen)
        {
            _savedStyle = _window.WindowStyle;
            _savedResizeMode = _window.ResizeMode;
            _savedState = _window.WindowState;
            _savedBounds = _window.WindowState == WindowState.Normal
                ? new Rect(_window.Left, _window.Top, _window.Width, _window.Height)
                : _window.RestoreBounds;
            // The frame goes before maximizing; a frameless maximized window covers the taskbar
            // as well. Passing through Normal makes an already maximized window re-maximize
            // without its frame.
            _window.WindowState = WindowState.Normal;
            _window.WindowStyle = WindowStyle.None;
            _window.ResizeMode = ResizeMode.NoResize;
            _window.WindowState = WindowState.Maximized;
            return;
        }

        _window.WindowState = WindowState.Normal;
        _window.WindowStyle = _savedStyle;
        _window.ResizeMode = _savedResizeMode;
        if (!_savedBounds.IsEmpty)
        {
            _window.Left = _savedBounds.Left;
            _window.Top = _savedBounds.Top;
            _window.Width = _savedBounds.Width;
            _window.Height = _savedBounds.Height;
        }
        _window.WindowState = _savedState;
    }
}
