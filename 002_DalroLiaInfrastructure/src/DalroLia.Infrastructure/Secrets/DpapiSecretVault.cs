using System.Security.Cryptography;
using System.Text;
using DalroLia.Core.Data;

namespace DalroLia.Infrastructure.Secrets;

/// <summary>
/// Speichert Geheimnisse als DPAPI-geschütztes Einzeldatei-Blob. Unter Windows wird
/// die Datei im Namen des Benutzers verschlüsselt (nur er kann sie lesen); außerhalb
/// von Windows bleiben die Bytes unverändert. Der Dateiname ist der Hash des Schlüssels.
/// </summary>
public sealed class DpapiSecretVault : ISecretVault
{
    private readonly string _root;

    public DpapiSecretVault(string? rootDirectory = null)
    {
        // Creating the root once here lets reads and deletes skip any directory check.
        _root = rootDirectory ?? AppDataPaths.GetSecretsDirectory();
        Directory.CreateDirectory(_root);
    }

    public async Task SaveAsync(string key, string plaintext, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(plaintext);

        var path = PathFor(key);
        var protectedBytes = Protect(Encoding.UTF8.GetBytes(plaintext));
        await WriteAtomicallyAsync(path, protectedBytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the file is missing, vanishes before reading, is empty or cannot be
    /// decrypted. Empty and undecryptable files are also deleted, so the next call does not hit
    /// them again.
    /// </summary>
    public async Task<string?> TryGetAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);

        var path = PathFor(key);
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] protectedBytes;
        try
        {
            protectedBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }
        // Die Datei kann zwischen Existenzprüfung und Lesen verschwinden (abgebrochener
        // Teams-Login, Profilwechsel): ein nicht gefundenes Geheimnis bedeutet "neu
        // anmelden", nicht "Start abbrechen".
        catch (IOException)
        {
            return null;
        }

        // A zero-byte leftover counts as a missing secret and never reaches Unprotect.
        if (protectedBytes.Length == 0)
        {
            TryDelete(path);
            return null;
        }

        try
        {
            var plain = Unprotect(protectedBytes);
            return Encoding.UTF8.GetString(plain);
        }
        // Eine nicht entschlüsselbare Datei (z. B. anderer Windows-Benutzer, Backup von
        // anderem Rechner) wird wie ein fehlendes Geheimnis behandelt: neu anmelden.
        catch (CryptographicException)
        {
            TryDelete(path);
            return null;
        }
        catch (DecoderFallbackException)
        {
            TryDelete(path);
            return null;
        }
    }

    /// <summary>
    /// Deleting a key that has no file does nothing; the returned task is already complete.
    /// </summary>
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        TryDelete(PathFor(key));
        return Task.CompletedTask;
    }

    /// <summary>
    /// The file name is the lowercase hex SHA-256 of the UTF-8 key: always 64 characters plus
    /// ".bin", with no path characters from the key. Keys that differ only in case map to different
    /// files.
    /// </summary>
    private string PathFor(string key)
    {
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant();
        return Path.Combine(_root, hash + ".bin");
    }

    private static byte[] Protect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Protect(data, optionalEntropy: null, DataProtectionScope.CurrentUser);
        }

        return data;
    }

    private static byte[] Unprotect(byte[] data)
    {
        if (OperatingSystem.IsWindows())
        {
            return ProtectedData.Unprotect(data, optionalEntropy: null, DataProtectionScope.CurrentUser);
        }

        return data;
    }

    private static async Task WriteAtomicallyAsync(string path, byte[] data, CancellationToken cancellationToken)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Writing to a sibling ".tmp" file first and then moving it over the target means a reader
        // sees either the old blob or the complete new one, never a partly written file. A ".tmp"
        // left by an interrupted save is overwritten by the next save.
        var temp = path + ".tmp";
        await File.WriteAllBytesAsync(temp, data, cancellationToken).ConfigureAwait(false);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Failures are swallowed so that reads and deletes end with null or completion, not an
    /// exception.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
            // Best effort.
        }
    }
}
