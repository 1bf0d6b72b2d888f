/*
 * Keeps an AccountRecord as JSON encrypted with DPAPI for the current Windows user. Load returns
 * null when the file is missing, over the size cap, cannot be decrypted or read, or holds invalid
 * JSON. Save writes to a temporary file and then moves it over the target. Both methods clear the
 * plaintext bytes when done. The static lazies create one AccountClient over a store under
 * LocalApplicationData, and one ProGate wrapped around it, on first access.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Kept.Core;

namespace Kept.Windows;

/// Persists the account in account.dat, encrypted to the current Windows user.
sealed class AccountStore(string path) : IAccountStore {
  /// One client for the whole process.
  internal static AccountClient Shared => shared.Value;
  internal static ProGate Gate => gate.Value;

  public AccountRecord? Load() {
    // The cap is 16 × 1024 = 16384 bytes; a larger file is treated as no account and is never
    // read.
    if (!File.Exists(path) || new FileInfo(path).Length > 16 * 1024) return null;
    byte[] json;
    try { json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); }
    catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException) { return null; }
    // The finally block clears the decrypted bytes whether deserialization succeeds, throws
    // JsonException or throws anything else.
    try { return JsonSerializer.Deserialize<AccountRecord>(json); }
    catch (JsonException) { return null; }
    finally { CryptographicOperations.ZeroMemory(json); }
  }

  public void Save(AccountRecord record) {
    var json = JsonSerializer.SerializeToUtf8Bytes(record);
    var temp = path + ".tmp";
    try {
      var encrypted = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
      Directory.CreateDirectory(Path.GetDirectoryName(path)!);
      File.WriteAllBytes(temp, encrypted);
      // If the write or the move fails, the finally block deletes the leftover .tmp file.
      File.Move(temp, path, overwrite: true);
    } finally {
      CryptographicOperations.ZeroMemory(json);
      if (File.Exists(temp)) File.Delete(temp);
    }
  }

  static readonly Lazy<AccountClient> shared = new(() => new(
    new HttpClient { Timeout = TimeSpan.FromSeconds(20) },
    new AccountStore(Path.Combine(Environment.GetFolderPath(
      Environment.SpecialFolder.LocalApplicationData), "Kept", "account.dat")),
    LinkSession.Name(Environment.MachineName)));

  /// <summary>
  /// The gate is built from Shared, so the first read of Gate also creates the shared client.
  /// </summary>
  static readonly Lazy<ProGate> gate = new(() => new(Shared));
}
