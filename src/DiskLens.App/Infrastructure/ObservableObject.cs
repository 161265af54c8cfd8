/*
 * Base for objects that raise property change notifications. Whenever the display language
 * changes, it raises one change with a null name so that bindings re-read every property. The
 * constructor listens weakly to the Language property of L.Current. The handler runs on the
 * dispatcher captured at construction, through LanguageThread.Run, which sets the matching culture
 * first.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using DiskLens.App.Localization;

namespace DiskLens.App.Infrastructure;

public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <summary>
    /// This is captured on the constructing thread, so the object should be created on the thread
    /// whose bindings it serves.
    /// </summary>
    private readonly Dispatcher _languageDispatcher = Dispatcher.CurrentDispatcher;

    protected ObservableObject()
    {
        PropertyChangedEventManager.AddHandler(L.Current, OnDisplayLanguageChanged, nameof(L.Current.Language));
    }

    private void OnDisplayLanguageChanged(object? sender, PropertyChangedEventArgs e) =>
        RunOnLanguageThread(() => OnPropertyChanged(null));

    protected void RunOnLanguageThread(Action action)
    {
        LanguageThread.Run(_languageDispatcher, action);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the default comparer finds the values equal.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
