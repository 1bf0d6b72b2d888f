/*
 * Persists a record holding a store Guid and its paired devices as JSON encrypted with Windows
 * DPAPI for the current user. Load gives a fresh store with a new Guid when the file is absent;
 * otherwise it decrypts, deserializes and validates the file, throwing on anything malformed. Save
 * encrypts the JSON, writes it to a temporary file and then moves that file over the target.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Kept.Windows.Devices;

internal sealed record DeviceStore(Guid Id, PairedDevice[] Devices)
{
    internal static DeviceStore Load(string path)
    {
        if (!File.Exists(path))
        {
            return new DeviceStore(Guid.NewGuid(), Array.Empty<PairedDevice>());
        }

        // Files over 64 KiB are rejected before they are read into memory.
        if (new FileInfo(path).Length > 65536)
        {
            throw new InvalidDataException("Device store is too large.");
        }

        var protectedBytes = File.ReadAllBytes(path);
        var bytes = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
        try
        {
            var store = JsonSerializer.Deserialize<DeviceStore>(bytes);
            // Rejects an empty store id, more than 32 devices, or any device that is null, has an
            // empty id, reuses the store's id or has a key that is not 32 bytes. Also rejects
            // blank names, computers with ports outside 1–65535, and duplicate device ids.
            if (store is null || store.Id == Guid.Empty || store.Devices is null || store.Devices.Length > 32 ||
                store.Devices.Any(d => d is null || d.Id == Guid.Empty || d.Id == store.Id || d.Key is not { Length: 32 } || string.IsNullOrWhiteSpace(d.Name) ||
                    (d.IsComputer && (d.Port is < 1 or > 65535))) ||
                store.Devices.Select(d => d.Id).Distinct().Count() != store.Devices.Length)
            {
                throw new InvalidDataException("Invalid paired-device store.");
            }

            return store;
        }
        finally
        {
            // The decrypted JSON is zeroed whether validation passes or throws.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    internal void Save(string path)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(this);
        var temp = path + ".tmp";
        try
        {
            var protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(temp, protectedBytes);
            // Replacing by move leaves the previous file intact if the write fails.
            File.Move(temp, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(json);
            // Removes a leftover temp file when encryption or the move failed.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
