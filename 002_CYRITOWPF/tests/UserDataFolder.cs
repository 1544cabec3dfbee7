using NORNEZO.Localization;
using NORNEZO.Properties;
using NORNEZO.Storage;

namespace CYRITO.Tests;

/// <summary>
/// Points <see cref="UserDataStore.Current"/> at a temporary folder for one test and puts it back afterwards.
/// Test classes that derive from it share the collection "UserDataStore", so they do not run at the same time.
/// </summary>
public abstract class UserDataFolder : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so Root exists and _previous holds the
    /// old store before Current is replaced.
    /// </summary>
    protected readonly string Root = Directory.CreateTempSubdirectory("cyrito-").FullName;
    readonly UserDataStore _previous = UserDataStore.Current;

    protected UserDataFolder() => UserDataStore.Current = new UserDataStore(Path.Combine(Root, "data"));

    public void Dispose()
    {
        UserDataStore.Current = _previous;
        // Reloading drops values cached from the temporary store, so the next test does not see
        // them.
        Settings.Default.Reload();
        LocalizationSettings.Default.Reload();
        Directory.Delete(Root, true);
    }
}
