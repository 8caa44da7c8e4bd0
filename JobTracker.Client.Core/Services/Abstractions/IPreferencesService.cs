/*
 * Key-value preference storage: typed get with a default, set and remove.
 */
namespace JobTracker.Client.Core.Services.Abstractions;

public interface IPreferencesService
{
    T Get<T>(string key, T defaultValue);

    void Set<T>(string key, T value);

    void Remove(string key);
}
