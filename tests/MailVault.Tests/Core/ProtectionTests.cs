/*
 * Follows a password-protected archive through its life. Enabling protection encrypts the
 * database, so it no longer starts with the SQLite header. Opening without the right password
 * fails, a damaged key file is replaced by its backup, the recovery key is checked loosely and
 * renewed, and protection is disabled again. A second test rebuilds a lost key file from
 * emergency-sheet text and restores it with the recovery key. A third test rates sample passwords.
 */
using System.Security.Cryptography;
using MailVault.Core;

namespace MailVault.Tests.Core;

public class ProtectionTests
{
    /// <summary>
    /// An unencrypted SQLite database file starts with these 16 header bytes, so a match means the
    /// file is plain.
    /// </summary>
    private static bool LooksPlain(TempDir dir) =>
        File.ReadAllBytes(dir.Sub(MailArchive.DbFileName)).AsSpan(0, 16).SequenceEqual("SQLite format 3\0"u8);

    /// <summary>
    /// Returns the new message id. The null-forgiving Value throws if StoreMessage returns null.
    /// </summary>
    private static long StoreOne(MailArchive a, byte[] raw) => a.StoreMessage(a.EnsureFolderPath(["Inbox"]), raw)!.Value;

    [Fact]
    public void Password_protection_from_enable_to_disable()
    {
        using var dir = new TempDir();
        var raw = TestMail.Raw("Secret", "the vault word");
        long id;
        string recovery;
        using (var a = MailArchive.Open(dir.Path))
        {
            id = StoreOne(a, raw);
            // EnableProtection returns the recovery key text, which is needed later to reopen the
            // archive.
            recovery = a.EnableProtection("first pw");
            Assert.True(a.IsProtected);
            Assert.Equal(raw, a.GetRawMessage(id));
            // RecoveryKeyExported starts false and turns true only through
            // MarkRecoveryKeyExported.
            Assert.False(a.RecoveryKeyExported);
            a.MarkRecoveryKeyExported();
            Assert.True(a.RecoveryKeyExported);
        }
        Assert.Equal(ArchiveFolderKind.Protected, ArchiveImport.Inspect(dir.Path));
        Assert.False(LooksPlain(dir));
        // Opening without a password and opening with a wrong one both throw
        // CryptographicException.
        Assert.Throws<CryptographicException>(() => MailArchive.Open(dir.Path));
        Assert.Throws<CryptographicException>(() => MailArchive.Open(dir.Path, "wrong"));

        File.WriteAllText(dir.Sub(MailArchive.KeyFileName), "{ damaged"); // the backup copy steps in
        // With the key file overwritten, the password still opens the archive, and full-text
        // search works on the encrypted database.
        using (var a = MailArchive.Open(dir.Path, "first pw"))
        {
            Assert.Equal(raw, a.GetRawMessage(id));
            Assert.Single(a.Search(new SearchCriteria { Query = "vault" }));
            Assert.True(a.CheckRecoveryKey(recovery.ToLowerInvariant().Replace("-", " "))); // typed loosely
            // CreateNewRecoveryKey needs the current password, and afterwards the old recovery key
            // no longer checks.
            var newRecovery = a.CreateNewRecoveryKey("first pw");
            Assert.False(a.CheckRecoveryKey(recovery));
            recovery = newRecovery;
        }
        // OpenWithRecoveryKey opens with the recovery key and sets a new password, here "second
        // pw".
        using (var a = MailArchive.OpenWithRecoveryKey(dir.Path, recovery, "second pw"))
        {
            Assert.Equal(raw, a.GetRawMessage(id));
            a.ChangePassword("second pw", "third pw");
            a.DisableProtection("third pw"); // checks the changed password
            Assert.False(a.IsProtected);
        }
        Assert.True(LooksPlain(dir));
        // Disabling removes the key file and every file whose name starts with it, backups
        // included.
        Assert.Empty(Directory.GetFiles(dir.Path, MailArchive.KeyFileName + "*"));
        using (var a = MailArchive.Open(dir.Path))
            Assert.Equal(raw, a.GetRawMessage(id));
    }

    [Fact]
    public void Emergency_sheet_restores_a_lost_key_file()
    {
        using var dir = new TempDir();
        var raw = TestMail.Raw("Kept");
        long id;
        string recovery, sheet;
        using (var a = MailArchive.Open(dir.Path))
        {
            id = StoreOne(a, raw);
            recovery = a.EnableProtection("pw");
            // Build turns a heading text and the key file into sheet text.
            sheet = EmergencySheet.Build("Keep this sheet safe.", a.CurrentKeyFile!);
        }
        // ReadKeyFile finds the key file inside surrounding text: an extra first line, two-space
        // indentation on the following lines and a footer do not matter. The round trip is
        // compared through Serialize output.
        var kf = EmergencySheet.ReadKeyFile("Printed:\r\n" + sheet.Replace("\n", "\n  ") + "\nfooter");
        Assert.Equal(KeyVault.Serialize(KeyVault.Load(dir.Sub(MailArchive.KeyFileName))), KeyVault.Serialize(kf));
        // Cutting eight characters, 40 past the BEGIN marker, corrupts the encoded block. That
        // text and a bare JSON object without the block both throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => EmergencySheet.ReadKeyFile(sheet.Remove(sheet.IndexOf("-----BEGIN") + 40, 8)));
        Assert.Throws<InvalidDataException>(() => EmergencySheet.ReadKeyFile("{\"Version\": 1}"));

        KeyVault.Delete(dir.Sub(MailArchive.KeyFileName));
        Assert.True(MailArchive.IsKeyFileMissing(dir.Path));
        // Even the right password cannot open the archive while its key file is missing.
        Assert.Throws<KeyFileMissingException>(() => MailArchive.Open(dir.Path, "pw"));

        var foreign = KeyVault.Parse(KeyVault.Serialize(kf));
        // The copy's recovery slot now wraps a freshly made database key under the same recovery
        // key. RestoreKeyFile refuses this pair with CryptographicException.
        KeyVault.SetRecoveryKey(foreign, KeyVault.NewDatabaseKey(), recovery);
        Assert.Throws<CryptographicException>(() => MailArchive.RestoreKeyFile(dir.Path, foreign, recovery, "x"));
        // RestoreKeyFile takes the folder, key file, recovery key and new password and returns an
        // open archive. The new password then works for Open.
        using (var a = MailArchive.RestoreKeyFile(dir.Path, kf, recovery, "new pw"))
            Assert.Equal(raw, a.GetRawMessage(id));
        using (var a = MailArchive.Open(dir.Path, "new pw"))
            Assert.Equal(raw, a.GetRawMessage(id));
    }

    /// <summary>
    /// Length alone does not raise the level: twenty characters of a repeated pair rate VeryWeak
    /// like the empty string, while four characters mixing case, digit and symbol rate Weak. Longer
    /// passphrases with separators, capitals or a digit reach Strong or VeryStrong.
    /// </summary>
    [Theory]
    [InlineData("", PasswordStrength.Level.VeryWeak)]
    [InlineData("Ab1!", PasswordStrength.Level.Weak)]
    [InlineData("abababababababababab", PasswordStrength.Level.VeryWeak)]
    [InlineData("sunshine", PasswordStrength.Level.Weak)]
    [InlineData("sunshine-river", PasswordStrength.Level.Fair)]
    [InlineData("Sunshine-River7", PasswordStrength.Level.Strong)]
    [InlineData("correct horse battery staple", PasswordStrength.Level.Strong)]
    [InlineData("Correct-Horse-Battery-9", PasswordStrength.Level.VeryStrong)]
    public void Password_strength_levels(string password, PasswordStrength.Level expected)
    {
        Assert.Equal(expected, PasswordStrength.Rate(password));
    }
}
