/*
 * Keeps per-user secrets as string key/value pairs behind a static facade that validates
 * arguments, serializes calls with one in-process lock and hands them to a backend chosen once,
 * when the class is first used, from the running OS. The file backends (Windows, Linux, and macOS
 * without the security tool) keep each user's whole map as one JSON document that is encrypted as
 * a unit, so every set or remove reads, decrypts, edits and rewrites the full file. The macOS
 * Keychain backend stores each key as its own generic password item. Typed helpers put
 * JSON-serialized DTOs and composite project/environment keys on top of the string calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using App.Local.Utilities.I18n;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Newtonsoft.Json;

namespace App.Local.Accessors;

public static class SecureLocalStorage
{
    /// <summary>
    /// Fixed keys that share each user's key space with the composite project environment keys
    /// built below.
    /// </summary>
    private const string SUPABASE_TOKEN_KEY = "SupabaseToken";
    private const string GITEA_PASSWORD = "GiteaPassword";

    /// <summary>
    /// Resolves localized text for the facade's exception messages; the backends below use fixed
    /// English messages instead.
    /// </summary>
    private static string T(LocalStringKey key)
    {
        return LocalStrings.Get(key);
    }

    /// <summary>
    /// Lock object to synchronize file access.
    /// </summary>
    private static readonly object SyncRoot = new();

    /// <summary>
    /// Backend selected for the current OS.
    /// </summary>
    private static readonly ISecretBackend Backend = CreateBackend();

    /// <summary>
    /// Selects Windows DPAPI file storage on Windows; on macOS selects Keychain when available, otherwise macOS encrypted file fallback.
    /// </summary>
    private static ISecretBackend CreateBackend()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return new WindowsFileSecretBackend();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            // Only construction is guarded here; the constructor throws when the security binary
            // is missing, and execution then falls through to the encrypted file backend, while
            // failures of later security calls reach the caller.
            try
            {
                return new MacKeychainSecretBackend();
            }
            catch (Exception)
            {
                // Native security command is not available or runtime failed; keep usable fallback behavior.
            }

            return new MacFileSecretBackend();
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // The returned path is discarded; only the side effect of creating the folder matters
            // before the file backend is used.
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create); // ~/.config may not exist yet
            return new MacFileSecretBackend();
        }

        // This runs inside the static initializer of Backend, so on any other OS the first use of
        // the class surfaces as a TypeInitializationException that wraps this exception.
        throw new PlatformNotSupportedException(T(LocalStringKey.SecureStorage_PlatformNotSupported));
    }

    /// <summary>
    /// Whitespace-only ids and keys are rejected before the lock; the result is null when the key
    /// is absent, and userId is later used unchanged as a directory name or as part of a Keychain
    /// service name.
    /// </summary>
    public static string? GetStringValue(string userId, string key)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException(T(LocalStringKey.SecureStorage_UserIdRequired), nameof(userId));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException(T(LocalStringKey.SecureStorage_KeyRequired), nameof(key));
        }

        // The lock covers threads of this process only; each backend call inside it is one full
        // read, or one read-modify-write, of that user's storage.
        lock (SyncRoot)
        {
            return Backend.Get(userId, key);
        }
    }

    /// <summary>
    /// Saves a string value for the specified key.
    /// </summary>
    /// <param name="userId">Local username used for storage separation.</param>
    /// <param name="key">Key to store.</param>
    /// <param name="value">String value to persist.</param>
    public static void SetStringValue(string userId, string key, string value)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException(T(LocalStringKey.SecureStorage_UserIdRequired), nameof(userId));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException(T(LocalStringKey.SecureStorage_KeyRequired), nameof(key));
        }

        // Only null is rejected, so an empty string can be stored; the file backend reads it back
        // as empty, while the Keychain backend's Get turns empty output into null.
        if (value == null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        lock (SyncRoot)
        {
            Backend.Set(userId, key, value);
        }
    }

    /// <summary>
    /// Removes the value for the specified key.
    /// </summary>
    /// <param name="userId">Local username used for storage separation.</param>
    /// <param name="key">Key to remove.</param>
    /// <returns><c>true</c> when the key was removed; otherwise <c>false</c>.</returns>
    public static bool RemoveKey(string userId, string key)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentException(T(LocalStringKey.SecureStorage_UserIdRequired), nameof(userId));
        }

        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException(T(LocalStringKey.SecureStorage_KeyRequired), nameof(key));
        }

        lock (SyncRoot)
        {
            return Backend.Remove(userId, key);
        }
    }

    /// <summary>
    /// Builds the same key and performs the same removal as RemoveProjectEnvironmentSecret.
    /// </summary>
    public static bool RemoveProjectEnvironmentConfig(string userId, Guid projectId, string environmentName)
    {
        var key = BuildProjectEnvironmentKey(projectId, environmentName);
        return RemoveKey(userId, key);
    }

    public static void SaveGiteaPassword(string userId, string token)
    {
        SetStringValue(userId, GITEA_PASSWORD, token);
    }

    /// <summary>
    /// Although the return type is non-nullable, this passes through the null that GetStringValue
    /// gives when no password was saved.
    /// </summary>
    public static string GetGiteaPassword(string userId)
    {
        return GetStringValue(userId, GITEA_PASSWORD);
    }

    /// <summary>
    /// A null DTO serializes to the JSON text null, which GetSupabaseToken later deserializes to
    /// null and then replaces with a fresh empty DTO.
    /// </summary>
    public static void SaveToken(string userId, SupabasePatDto pat)
    {
        var json = JsonConvert.SerializeObject(pat);
        SetStringValue(userId, SUPABASE_TOKEN_KEY, json);
    }

    public static SupabasePatDto GetSupabaseToken(string userId)
    {
        var json = GetStringValue(userId, SUPABASE_TOKEN_KEY);

        // On a missing or empty entry, a default DTO is written before it is returned, so the
        // first read creates the stored entry.
        if (string.IsNullOrEmpty(json))
        {
            var emptyPat = new SupabasePatDto();
            SaveToken(userId, emptyPat);
            return emptyPat;
        }

        try
        {
            var patToken = JsonConvert.DeserializeObject<SupabasePatDto>(json);

            if (patToken == null)
            {
                var emptyPat = new SupabasePatDto();
                SaveToken(userId, emptyPat);
                return emptyPat;
            }

            return patToken;
        }
        catch
        {
            // Malformed JSON returns null and leaves the stored text unchanged, unlike the missing
            // case above, which writes a default.
            return null;
        }
    }

    private static string BuildProjectEnvironmentKey(Guid projectId, string environmentName)
    {
        // Example: project id 1b4e28ba-2fa1-11d2-883f-0016d3cca427 with environment staging gives
        // projectSecret_1b4e28ba-2fa1-11d2-883f-0016d3cca427_staging, because Guid formats with
        // hyphens and the environment name is appended as given.
        return $"projectSecret_{projectId}_{environmentName}";
    }

    /// <summary>
    /// Saves project environment secret configuration as JSON string.
    /// </summary>
    /// <param name="userId">Local username used for storage separation.</param>
    /// <param name="projectId">Project identifier.</param>
    /// <param name="environmentName">Environment name.</param>
    /// <param name="databasePassword">Supabase database password for this environment.</param>
    public static void SaveProjectEnvironmentSecret(string userId, Guid projectId, string environmentName, string databasePassword)
    {
        var key = BuildProjectEnvironmentKey(projectId, environmentName);
        // The stored entry is rebuilt from this single field, so each save replaces the whole
        // entry for that project and environment.
        var config = new ProjectEnvironmentSecret
        {
            SupabaseDatabasePassword = databasePassword
        };
        var json = JsonConvert.SerializeObject(config);
        SetStringValue(userId, key, json);
    }

    /// <summary>
    /// Retrieves project environment secret configuration from storage.
    /// </summary>
    /// <param name="userId">Local username used for storage separation.</param>
    /// <param name="projectId">Project identifier.</param>
    /// <param name="environmentName">Environment name.</param>
    /// <returns>Project environment secret DTO or null if not found.</returns>
    public static ProjectEnvironmentSecret GetProjectEnvironmentSecret(string userId, Guid projectId, string environmentName)
    {
        var key = BuildProjectEnvironmentKey(projectId, environmentName);
        var json = GetStringValue(userId, key);

        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // JSON whose content is the literal null also deserializes to null here, matching the
            // not-found result.
            return JsonConvert.DeserializeObject<ProjectEnvironmentSecret>(json);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Removes project environment secret configuration from storage.
    /// </summary>
    /// <param name="userId">Local username used for storage separation.</param>
    /// <param name="projectId">Project identifier.</param>
    /// <param name="environmentName">Environment name.</param>
    /// <returns><c>true</c> when the configuration was removed; otherwise <c>false</c>.</returns>
    public static bool RemoveProjectEnvironmentSecret(string userId, Guid projectId, string environmentName)
    {
        var key = BuildProjectEnvironmentKey(projectId, environmentName);
        return RemoveKey(userId, key);
    }

    /// <summary>
    /// OS-specific secret backend contract.
    /// </summary>
    private interface ISecretBackend
    {
        /// <summary>
        /// Get returns null when the key is absent, and Remove reports whether anything was
        /// actually deleted.
        /// </summary>
        string? Get(string userId, string key);
        void Set(string userId, string key, string value);
        bool Remove(string userId, string key);
    }

    /// <summary>
    /// Backend that stores secrets in per-user files.
    /// </summary>
    private abstract class FileSecretBackend : ISecretBackend
    {
        /// <summary>
        /// Protects serialized store bytes before file persistence.
        /// </summary>
        protected abstract byte[] Protect(string userId, byte[] data);

        /// <summary>
        /// Unprotects serialized store bytes loaded from file.
        /// </summary>
        protected abstract byte[] Unprotect(string userId, byte[] data);

        public string?Get(string userId, string key)
        {
            // The store is reloaded from disk on every call and nothing is cached, so changes to
            // the file between calls are seen.
            var store = LoadStore(userId);
            return store.TryGetValue(key, out var value) ? value : null;
        }

        public void Set(string userId, string key, string value)
        {
            var store = LoadStore(userId);
            // The indexer adds a new key or overwrites an existing one, and then the whole map is
            // re-encrypted and written back.
            store[key] = value;
            SaveStore(userId, store);
        }

        public bool Remove(string userId, string key)
        {
            var store = LoadStore(userId);
            // When the key is absent, nothing is written, so removing a missing key never creates
            // or rewrites the store file.
            if (!store.Remove(key))
            {
                return false;
            }

            SaveStore(userId, store);
            return true;
        }

        /// <summary>
        /// Returns the root directory used for file-based secure storage.
        /// </summary>
        protected virtual string GetRootDirectory()
        {
            // ApplicationData resolves per platform, for example to the roaming AppData folder on
            // Windows and to the XDG config folder on Linux.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "rIDE");
        }

        private string GetFilePath(string userId)
        {
            var userRoot = Path.Combine(GetRootDirectory(), userId);
            // CreateDirectory does nothing when the folder exists, so every load and save ensures
            // the per-user folder is present.
            Directory.CreateDirectory(userRoot);
            return Path.Combine(userRoot, "store.dat");
        }

        private Dictionary<string, string> LoadStore(string userId)
        {
            var filePath = GetFilePath(userId);
            // A missing file means an empty store; the file is first written by the next Set.
            if (!File.Exists(filePath))
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            try
            {
                var protectedBytes = File.ReadAllBytes(filePath);
                var plainBytes = Unprotect(userId, protectedBytes);
                var json = Encoding.UTF8.GetString(plainBytes);
                // A file whose decrypted JSON is the literal null still yields an empty map
                // through the fallback.
                return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                // Keep the unreadable store beside it rather than write an empty one over it.
                File.Move(filePath, filePath + ".unreadable", overwrite: true);
                // After the move, the next Set writes a fresh file holding only the new key, and
                // earlier entries survive only in the renamed copy; a later failure overwrites
                // that copy.
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private void SaveStore(string userId, Dictionary<string, string> store)
        {
            var filePath = GetFilePath(userId);
            var json = JsonConvert.SerializeObject(store);
            var plainBytes = Encoding.UTF8.GetBytes(json);
            var protectedBytes = Protect(userId, plainBytes);
            // The file is truncated and rewritten in place with the newly protected bytes.
            File.WriteAllBytes(filePath, protectedBytes);
        }
    }

    /// <summary>
    /// Backend using Windows DPAPI.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private sealed class WindowsFileSecretBackend : FileSecretBackend
    {
        protected override byte[] Protect(string userId, byte[] data)
        {
            // DPAPI with CurrentUser scope ties the ciphertext to the Windows account; userId and
            // entropy play no part, so stores of different userIds are kept apart only by their
            // directories.
            return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
        }

        protected override byte[] Unprotect(string userId, byte[] data)
        {
            return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        }
    }

    /// <summary>
    /// Backend fallback for macOS when Keychain integration is unavailable.
    /// </summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private sealed class MacFileSecretBackend : FileSecretBackend
    {
        /// <summary>
        /// 32 random bytes per user; the SHA-256 derivation below also yields 32 bytes, so AES runs
        /// with a 256-bit key.
        /// </summary>
        private const int KeyMaterialSize = 32;
        private const string KeyFileName = "store.key";

        protected override byte[] Protect(string userId, byte[] data)
        {
            // Passing true creates the key file on first save, so storing the first value makes
            // both store.key and store.dat.
            var key = GetDerivedKey(userId, true) ?? throw new CryptographicException("Failed to initialize secure storage key material.");
            using var aes = Aes.Create();
            aes.Key = key;
            // A fresh IV is made on every save, and the output layout is the 16-byte IV followed
            // by the ciphertext under Aes defaults (CBC with PKCS7 padding).
            aes.GenerateIV();

            using var encryptedStream = new MemoryStream();
            encryptedStream.Write(aes.IV, 0, aes.IV.Length);
            using (var encryptor = aes.CreateEncryptor())
            using (var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write))
            {
                cryptoStream.Write(data, 0, data.Length);
                // FlushFinalBlock writes the padded last block; disposing the CryptoStream closes
                // the MemoryStream, but ToArray still returns its contents afterwards.
                cryptoStream.FlushFinalBlock();
            }

            return encryptedStream.ToArray();
        }

        protected override byte[] Unprotect(string userId, byte[] data)
        {
            // Reads pass false so they never make a new key; a missing key throws, and LoadStore
            // then renames the store aside.
            var key = GetDerivedKey(userId, false) ?? throw new CryptographicException("Missing key material for secure storage.");
            return DecryptWithKey(key, data);
        }

        private static byte[] DecryptWithKey(byte[] key, byte[] data)
        {
            // 16 is the AES block and IV size, so a shorter payload cannot even hold the IV
            // written by Protect.
            if (data.Length < 16)
            {
                throw new CryptographicException("Invalid payload.");
            }

            using var aes = Aes.Create();
            aes.Key = key;
            var iv = new byte[16];
            Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
            aes.IV = iv;

            using var inputStream = new MemoryStream(data, iv.Length, data.Length - iv.Length);
            using var cryptoStream = new CryptoStream(inputStream, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var outputStream = new MemoryStream();
            // Padding is checked at the end of the stream, so a wrong key or altered bytes usually
            // throw CryptographicException here, which LoadStore catches.
            cryptoStream.CopyTo(outputStream);
            return outputStream.ToArray();
        }

        /// <summary>
        /// Derives a user-specific symmetric key from persisted shared key material.
        /// </summary>
        private byte[] GetDerivedKey(string userId, bool createIfMissing)
        {
            var keyMaterial = GetKeyMaterial(userId, createIfMissing);
            if (keyMaterial == null)
            {
                return null;
            }

            // Key = SHA-256(material followed by UTF-8 userId); for example, 32 bytes of material
            // plus user1 (5 bytes) is a 37-byte input that hashes to a 32-byte key.
            using var sha = SHA256.Create();
            var prefix = Encoding.UTF8.GetBytes(userId);
            var material = new byte[keyMaterial.Length + prefix.Length];
            Buffer.BlockCopy(keyMaterial, 0, material, 0, keyMaterial.Length);
            Buffer.BlockCopy(prefix, 0, material, keyMaterial.Length, prefix.Length);
            return sha.ComputeHash(material);
        }

        /// <summary>
        /// Loads or creates shared key material for the current user profile.
        /// </summary>
        private byte[] GetKeyMaterial(string userId, bool createIfMissing)
        {
            // The key file sits in the same per-user folder as store.dat, so the material is
            // separate for each userId.
            var userRoot = Path.Combine(GetRootDirectory(), userId);
            Directory.CreateDirectory(userRoot);
            var keyPath = Path.Combine(userRoot, KeyFileName);

            if (File.Exists(keyPath))
            {
                var existing = File.ReadAllBytes(keyPath);
                // Trace for a key file of the wrong length: Set first loads, Unprotect gets null
                // and throws, the store is renamed aside, and then Protect regenerates the
                // material, overwriting the old file.
                if (existing.Length == KeyMaterialSize)
                {
                    return existing;
                }

                if (!createIfMissing)
                {
                    return null;
                }
            }
            else if (!createIfMissing)
            {
                return null;
            }

            var keyMaterial = new byte[KeyMaterialSize];
            RandomNumberGenerator.Fill(keyMaterial);
            // The file is created empty and restricted to owner read/write before the key bytes
            // are written, so the material is only written into an owner-only file.
            File.WriteAllBytes(keyPath, Array.Empty<byte>());
            File.SetUnixFileMode(keyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.WriteAllBytes(keyPath, keyMaterial);
            return keyMaterial;
        }
    }

    /// <summary>
    /// Backend using native macOS Keychain via security command-line tool.
    /// </summary>
    private sealed class MacKeychainSecretBackend : ISecretBackend
    {
        /// <summary>
        /// An absolute path is used, so the tool is not looked up through PATH.
        /// </summary>
        private const string SecurityBinary = "/usr/bin/security";
        private const string ServicePrefix = "rIDE";

        public MacKeychainSecretBackend()
        {
            if (!File.Exists(SecurityBinary))
            {
                throw new FileNotFoundException($"security binary not found at '{SecurityBinary}'.");
            }
        }

        public string?Get(string userId, string key)
        {
            // The account is the key, the service combines the prefix and userId, and -w prints
            // only the password; any failure, such as the item not being found, gives empty output
            // and so null.
            var output = RunSecurity(null, "find-generic-password", "-a", key, "-s", BuildServiceName(userId), "-w").output;
            if (string.IsNullOrWhiteSpace(output))
            {
                return null;
            }

            // TrimEnd removes every trailing newline, so a stored value that ends in newlines
            // reads back without them.
            return output.TrimEnd('\n');
        }

        public void Set(string userId, string key, string value)
        {
            // The secret goes on stdin to security's interactive mode, as hex (-X), so that no command line shows it.
            var (exitCode, _, stderr) = RunSecurity(
                standardInput: $"add-generic-password -a {key} -s {BuildServiceName(userId)} -X {Convert.ToHexStringLower(Encoding.UTF8.GetBytes(value))} -U\n",
                "-i");

            // The exit code is that of the interactive session as a whole, and its stderr is
            // placed in the message.
            if (exitCode != 0)
            {
                throw new InvalidOperationException($"Failed to persist secret in macOS keychain: {stderr}");
            }
        }

        public bool Remove(string userId, string key)
        {
            var (exitCode, _, _) = RunSecurity(
                null,
                "delete-generic-password",
                "-a", key,
                "-s", BuildServiceName(userId));

            // Any nonzero exit, including when no such item exists, is reported as false.
            return exitCode == 0;
        }

        private static string BuildServiceName(string userId)
        {
            return $"{ServicePrefix}:{userId}";
        }

        private static (int exitCode, string output, string error) RunSecurity(string? standardInput, params string[] args)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = SecurityBinary,
                RedirectStandardInput = standardInput != null,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            foreach (var arg in args)
            {
                startInfo.ArgumentList.Add(arg);
            }

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                throw new InvalidOperationException("Failed to invoke security command.");
            }

            if (standardInput != null)
            {
                process.StandardInput.Write(standardInput);
                // Closing stdin ends the interactive session, which lets security exit and the
                // reads below finish.
                process.StandardInput.Close();
            }

            // Stdout is read to the end, then stderr, and only then is the process waited on, so
            // the exit code is read after both streams are drained.
            var output = process.StandardOutput.ReadToEnd();
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();

            return (process.ExitCode, output, error);
        }
    }
}
