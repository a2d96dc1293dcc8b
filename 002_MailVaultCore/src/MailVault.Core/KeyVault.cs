using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailVault.Core.Localization;

namespace MailVault.Core;

/// <summary>
/// Key management for an encrypted archive. The SQLCipher key is protected by two wrapped keys:
/// one password-derived (PBKDF2-HMAC-SHA256) and one derived from a recovery key. The recovery key
/// wrap exists from the start — "change password" must never lock anyone out.
/// </summary>
public static class KeyVault
{
    /// <summary>
    /// The count is stored per file. Changing it affects only newly created key files, and loaded
    /// files must stay within 100,000–10,000,000.
    /// </summary>
    public const int Iterations = 600_000;
    private const int MinIterations = 100_000;
    private const int MaxIterations = 10_000_000;
    // No ambiguous characters: 0/O, 1/I/L.
    private const string RecoveryAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    /// <summary>Suffix of the backup copy written next to the key file.</summary>
    public const string BackupSuffix = ".backup";

    /// <summary>The SQLCipher key itself: 64 hex characters (32 random bytes).</summary>
    public static string NewDatabaseKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    /// <summary>Recovery key: 30 alphabet characters, displayed in six groups of five (~150 bits).</summary>
    public static string NewRecoveryKey()
    {
        var bytes = RandomNumberGenerator.GetBytes(30);
        // 256 is an exact multiple of the 32-letter alphabet, so b % 32 has no bias and each
        // character carries 5 bits (30 × 5 = 150 bits).
        var chars = bytes.Select(b => RecoveryAlphabet[b % RecoveryAlphabet.Length]).ToArray();
        return string.Join("-", Enumerable.Range(0, 6).Select(i => new string(chars, i * 5, 5)));
    }

    /// <summary>Normalizes recovery input: only alphanumerics, case-insensitive.</summary>
    public static string NormalizeRecoveryKey(string key) =>
        new(key.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());

    public static KeyFile Create(string dbKey, string password, string recoveryKey)
    {
        var kf = new KeyFile();
        SetPassword(kf, dbKey, password);
        SetRecoveryKey(kf, dbKey, recoveryKey);
        return kf;
    }

    public static void SetPassword(KeyFile kf, string dbKey, string password)
    {
        // A fresh salt on each change gives a new derived key even if the same password is set
        // again.
        var salt = RandomNumberGenerator.GetBytes(16);
        kf.PasswordSalt = Convert.ToBase64String(salt);
        kf.PasswordWrapped = Wrap(dbKey, Derive(password, salt, kf.Iterations));
    }

    public static void SetRecoveryKey(KeyFile kf, string dbKey, string recoveryKey)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        kf.RecoverySalt = Convert.ToBase64String(salt);
        kf.RecoveryWrapped = Wrap(dbKey, Derive(NormalizeRecoveryKey(recoveryKey), salt, kf.Iterations));
        // A newly wrapped recovery key has not been exported yet, so any earlier export no longer
        // counts.
        kf.RecoveryKeyExported = false;
    }

    /// <summary>Returns the database key. Throws <see cref="CryptographicException"/> if wrong.</summary>
    public static string UnlockWithPassword(KeyFile kf, string password)
        => Unwrap(kf.PasswordWrapped, Derive(password, Salt(kf.PasswordSalt), kf.Iterations), "Key_WrongPassword");

    /// <summary>
    /// Normalization must match SetRecoveryKey exactly; dashes, spaces and lower case in user input
    /// are then ignored.
    /// </summary>
    public static string UnlockWithRecoveryKey(KeyFile kf, string recoveryKey)
        => Unwrap(kf.RecoveryWrapped, Derive(NormalizeRecoveryKey(recoveryKey), Salt(kf.RecoverySalt), kf.Iterations), "Key_WrongRecoveryKey");

    /// <summary>Whether the given recovery key matches this key file.</summary>
    public static bool CheckRecoveryKey(KeyFile kf, string recoveryKey)
    {
        try
        {
            UnlockWithRecoveryKey(kf, recoveryKey);
            return true;
        }
        catch (CryptographicException)
        {
            // Wrong key, bad base64, a short blob and an out-of-range iteration count all surface
            // as CryptographicException here.
            return false;
        }
    }

    /// <summary>
    /// Reads the live key file; if it is missing or corrupt, the <see cref="BackupSuffix"/> copy is used.
    /// </summary>
    public static KeyFile Load(string path)
    {
        Exception? lastError = null;
        foreach (var candidate in new[] { path, path + BackupSuffix })
        {
            if (!File.Exists(candidate)) continue;
            try { return Parse(File.ReadAllText(candidate)); }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                // Keeping the first error means the live file's problem is reported, not the
                // backup's.
                lastError ??= ex; // keep the first error; try the backup copy next
            }
        }
        // If neither file exists, lastError is null and this still throws Key_Corrupt, not
        // FileNotFoundException.
        throw lastError as InvalidDataException ?? new InvalidDataException(CoreText.T("Key_Corrupt"), lastError);
    }

    /// <summary>Parses a key file's JSON. Throws humane <see cref="InvalidDataException"/> for corrupt/nonsense content.</summary>
    public static KeyFile Parse(string json)
    {
        KeyFile? kf;
        try { kf = JsonSerializer.Deserialize<KeyFile>(json); }
        catch (JsonException ex) { throw new InvalidDataException(CoreText.T("Key_Corrupt"), ex); }
        if (kf is null) throw new InvalidDataException(CoreText.T("Key_EmptyFile"));
        Validate(kf);
        return kf;
    }

    /// <summary>Rejects key files whose fields cannot possibly be valid, before any key derivation.</summary>
    private static void Validate(KeyFile kf)
    {
        static bool IsBase64(string s, int min, int max)
        {
            // The buffer is a little larger than max, so an oversized field either fails to decode
            // or yields n > max; both are rejected.
            var buf = new byte[max + 4];
            return Convert.TryFromBase64String(s, buf, out var n) && n >= min && n <= max;
        }

        bool ok = kf.Version == 1
            && kf.Iterations is >= MinIterations and <= MaxIterations
            && IsBase64(kf.PasswordSalt, 8, 64) && IsBase64(kf.RecoverySalt, 8, 64)
            && IsBase64(kf.PasswordWrapped, 29, 1024) && IsBase64(kf.RecoveryWrapped, 29, 1024);
        if (!ok) throw new InvalidDataException(CoreText.T("Key_Corrupt"));
    }

    public static string Serialize(KeyFile kf) => JsonSerializer.Serialize(kf, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>Atomic, durable write of the live key file AND its <see cref="BackupSuffix"/> copy (temp + fsync + rename).</summary>
    public static void Save(KeyFile kf, string path)
    {
        Validate(kf); // never hand unloadable garbage to disk (import/paste paths included)
        var bytes = Encoding.UTF8.GetBytes(Serialize(kf));
        // The live file is written first. If the process stops between the two writes, the backup
        // still holds the previous contents and Load prefers the live file.
        WriteDurable(path, bytes);
        WriteDurable(path + BackupSuffix, bytes);
    }

    private static void WriteDurable(string path, byte[] bytes)
    {
        var tmp = path + ".tmp";
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            fs.Write(bytes);
            fs.Flush(flushToDisk: true);
        }
        // The rename happens only after the flush, so the path holds either the complete old file
        // or the complete new one, never a partial write.
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>Removes the key file together with its backup copy and .tmp leftovers.</summary>
    public static void Delete(string path)
    {
        // These paths cover both .tmp names that WriteDurable can leave behind.
        foreach (var p in new[] { path, path + BackupSuffix, path + ".tmp", path + BackupSuffix + ".tmp" })
            if (File.Exists(p)) File.Delete(p);
    }

    // --- internals ---

    private static byte[] Salt(string b64)
    {
        // The FormatException is turned into a CryptographicException so callers that catch only
        // that type, such as CheckRecoveryKey, still handle it.
        try { return Convert.FromBase64String(b64); }
        catch (FormatException ex) { throw new CryptographicException(CoreText.T("Key_Corrupt"), ex); }
    }

    private static byte[] Derive(string secret, byte[] salt, int iterations)
    {
        // Read from a user-supplied key file — validate even though Validate() already ran.
        if (iterations is < MinIterations or > MaxIterations) throw new CryptographicException(CoreText.T("Key_Corrupt"));
        // 32 bytes gives the AES-256 key that AesGcm expects.
        return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, iterations, HashAlgorithmName.SHA256, 32);
    }

    /// <summary>AES-GCM wrap: base64(nonce12 + tag16 + ciphertext).</summary>
    private static string Wrap(string plain, byte[] key)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, data, cipher, tag);
        // This zeroes the caller's derived key, so a key from Derive is good for exactly one Wrap
        // or Unwrap.
        CryptographicOperations.ZeroMemory(key);
        return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    private static string Unwrap(string wrapped, byte[] key, string wrongKeyText)
    {
        byte[] blob;
        try { blob = Convert.FromBase64String(wrapped); }
        catch (FormatException ex) { throw new CryptographicException(CoreText.T("Key_Corrupt"), ex); } // "not a base64 string" must never escape the layer
        if (blob.Length < 12 + 16 + 1) throw new CryptographicException(CoreText.T("Key_Corrupt"));
        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(12, 16);
        var cipher = blob.AsSpan(28);
        var plain = new byte[cipher.Length];
        try
        {
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(nonce, cipher, tag, plain); // auth tag failure = wrong password or tampering
        }
        catch (AuthenticationTagMismatchException ex)
        {
            throw new CryptographicException(CoreText.T(wrongKeyText), ex);
        }
        finally
        {
            // This runs on success and on failure, so the derived key never outlives the call.
            CryptographicOperations.ZeroMemory(key);
        }
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>The JSON key file; also embedded in the emergency sheet.</summary>
    public sealed class KeyFile
    {
        public int Version { get; set; } = 1;
        public int Iterations { get; set; } = KeyVault.Iterations;
        public string PasswordSalt { get; set; } = "";
        public string PasswordWrapped { get; set; } = "";
        public string RecoverySalt { get; set; } = "";
        public string RecoveryWrapped { get; set; } = "";
        /// <summary>Set once the recovery key has been exported; reset when a new recovery key is set.</summary>
        public bool RecoveryKeyExported { get; set; }
    }
}
