namespace KopioRapido.Core.Configuration;

/// <summary>
/// Encrypted key/value store for secrets.
/// </summary>
public interface ISecretsService
{
    Task SetAsync(string key, string value);
    Task<string?> GetAsync(string key);
    Task RemoveAsync(string key);
}
