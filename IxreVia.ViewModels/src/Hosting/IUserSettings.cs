namespace IxreVia.ViewModels.Hosting;

/// <summary>The user's settings, one value per key, as the host app stores them.</summary>
public interface IUserSettings
{
    /// <summary>The value stored under <paramref name="key"/>, or default when there is none.</summary>
    Task<T?> GetAsync<T>(string key);

    /// <summary>The value stored under <paramref name="key"/>, read at once.</summary>
    T? Get<T>(string key);

    /// <summary>Stores the value; false when it could not be written.</summary>
    Task<bool> SetAsync<T>(string key, T value);
}
