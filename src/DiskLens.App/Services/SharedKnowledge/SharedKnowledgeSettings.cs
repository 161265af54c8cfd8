/*
 * Wraps a SharedPreferenceStore so callers load, save and suspend shared-knowledge preferences
 * through one object, which raises Changed after each save or suspend whether or not it succeeds.
 * A save that alters any consent field first awaits the BeforeConsentChangeAsync hook. If that
 * hook throws, the store is suspended before the error propagates. The recommendation methods use
 * LastOfferedVersion so that an offer is made once per app version while Enabled is false.
 */
namespace DiskLens.App.Services.SharedKnowledge;

public sealed class SharedKnowledgeSettings(SharedPreferenceStore store)
{
    public event EventHandler? Changed;

    /// <summary>
    /// Optional hook, set from within the assembly, that is awaited before a consent change is
    /// saved and before every suspension.
    /// </summary>
    internal Func<Task>? BeforeConsentChangeAsync { get; set; }

    public string? LastError => store.LastError;

    public Task<SharedPreferences> LoadAsync(CancellationToken cancellationToken = default) =>
        store.LoadAsync(cancellationToken);

    public async Task<bool> ShouldRecommendAsync(
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var preferences = await store
            .LoadAsync(cancellationToken)
            .ConfigureAwait(false);
        // Recommends only when Enabled is false and appVersion differs from LastOfferedVersion,
        // ignoring case; for example "1.2" against a stored "1.2" yields false.
        return preferences.Enabled is false
            && !string.Equals(
                preferences.LastOfferedVersion,
                appVersion,
                StringComparison.OrdinalIgnoreCase);
    }

    public async Task MarkRecommendedAsync(
        string appVersion,
        CancellationToken cancellationToken = default)
    {
        var preferences = await store
            .LoadAsync(cancellationToken)
            .ConfigureAwait(false);
        // Skips the write when this version is already recorded, so repeated calls do not rewrite
        // the store.
        if (string.Equals(
            preferences.LastOfferedVersion,
            appVersion,
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await store.SaveAsync(
            preferences with { LastOfferedVersion = appVersion },
            cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(
        SharedPreferences settings,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var previous = await store
                .LoadAsync(cancellationToken);
            // Compares against the stored copy, so the hook runs only when a consent field really
            // differs; a change to LastOfferedVersion alone never triggers it.
            if (ConsentChanged(previous, settings) && BeforeConsentChangeAsync is not null)
            {
                try
                {
                    await BeforeConsentChangeAsync();
                }
                catch
                {
                    // If the hook fails, sharing is suspended with CancellationToken.None so the
                    // suspension finishes even when the caller cancelled. The original exception
                    // is then rethrown and the new settings are not saved.
                    await store.SuspendAsync(CancellationToken.None);
                    throw;
                }
            }

            await store.SaveAsync(settings, cancellationToken);
        }
        finally
        {
            // Raised in finally so listeners refresh even after a failed or cancelled save.
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task SuspendAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            try
            {
                if (BeforeConsentChangeAsync is not null)
                {
                    await BeforeConsentChangeAsync();
                }
            }
            finally
            {
                // Suspends in finally so the store is suspended even when the hook throws.
                await store.SuspendAsync(cancellationToken);
            }
        }
        finally
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// True when any field that defines consent differs. Excluded paths are compared in order,
    /// ignoring case, with null treated as an empty list.
    /// </summary>
    private static bool ConsentChanged(
        SharedPreferences left,
        SharedPreferences right) =>
        left.Enabled != right.Enabled
        || left.AgreementVersion != right.AgreementVersion
        || left.EnabledAt != right.EnabledAt
        || left.Epoch != right.Epoch
        || left.PolicyRevision != right.PolicyRevision
        || left.ShareHistory != right.ShareHistory
        || left.Installation != right.Installation
        || !(left.ExcludedPaths ?? [])
            .SequenceEqual(right.ExcludedPaths ?? [], StringComparer.OrdinalIgnoreCase);
}
