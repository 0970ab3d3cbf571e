/*
 * Each test starts from a fresh root holding release 1.0.0 (app.exe, lib/a.dll, old.dat) with its
 * manifest, plus an empty staging folder. Root is compared with its starting snapshot after Apply,
 * Recover and ConfirmLaunch. Folder, Snapshot and Installed are shared with the launcher tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using TalroNex.Update;
using Xunit;

public class UpdateTransactionTests : IDisposable
{
    private readonly string root = Folder(), staging = Folder();
    private readonly string before;

    public UpdateTransactionTests()
    {
        // Release writes each file as "path version", so the same path has a different digest in
        // each version.
        File.WriteAllText(Path.Combine(root, "installed-release.json"), new JavaScriptSerializer().Serialize(Release(root, "1.0.0", "app.exe", "lib/a.dll", "old.dat")));
        before = Snapshot(root);
    }

    public void Dispose() { foreach (string folder in new[] { root, staging }) if (Directory.Exists(folder)) Directory.Delete(folder, true); }

    internal static string Folder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zalratix-" + Guid.NewGuid().ToString("N"))).FullName; }

    /// <summary>
    /// Every file below root but the launcher's .updates folder and the stand-in's launched.txt, with its
    /// hash; installed-release.json with the manifest it holds, however it was written.
    /// </summary>
    internal static string Snapshot(string root)
    {
        // Substring drops root and its separator. Ordinal ordering keeps the text identical for
        // identical trees.
        return String.Join("\n", Directory.GetFiles(root, "*", SearchOption.AllDirectories).Select(f => f.Substring(root.Length + 1)).Where(f => !f.StartsWith(".updates") && f != "launched.txt").OrderBy(f => f, StringComparer.Ordinal).Select(f => f + " " + (f == "installed-release.json" ? new JavaScriptSerializer().Serialize(UpdateTransaction.ReadManifest(Path.Combine(root, f))) : UpdateTransaction.Digest(Path.Combine(root, f)))));
    }

    private static ReleaseManifest Release(string folder, string version, params string[] paths)
    {
        ReleaseFile[] files = paths.Select(p => { string full = Path.Combine(folder, p); Directory.CreateDirectory(Path.GetDirectoryName(full)); File.WriteAllText(full, p + " " + version); return new ReleaseFile { path = p, bytes = new FileInfo(full).Length, sha256 = UpdateTransaction.Digest(full) }; }).ToArray();
        // The first path becomes the entry point, which keeps Validate's entry-point rule
        // satisfied.
        return new ReleaseManifest { schema = 1, product = "tcad-viewer", version = version, entryPoint = paths[0], files = files };
    }

    internal static string Installed(string root) { return UpdateTransaction.ReadManifest(Path.Combine(root, "installed-release.json")).version; }

    [Fact]
    public void RecoverPutsThePreviousReleaseBackAndConfirmKeepsTheNewOne()
    {
        // phaseWritten is null, which Write skips.
        UpdateTransaction tx = new UpdateTransaction(root, p => { }, null);
        tx.Apply(staging, Release(staging, "1.1.0", "app.exe", "lib/a.dll", "new.dat"));
        Assert.Equal("1.1.0", Installed(root));
        Assert.True(File.Exists(Path.Combine(root, "new.dat")) && !File.Exists(Path.Combine(root, "old.dat")) && !Directory.Exists(staging));
        tx.Recover();
        Assert.Equal(before, Snapshot(root));
        Assert.Equal("1.0.0", Installed(root));

        // The first Apply deleted its staging folder, so the second one needs a new one.
        string next = Folder();
        tx.Apply(next, Release(next, "1.1.0", "app.exe", "new.dat"));
        tx.ConfirmLaunch();
        string confirmed = Snapshot(root);
        // ConfirmLaunch removed the journal, so this Recover returns at once and 1.1.0 stays.
        tx.Recover();
        Assert.Equal(confirmed, Snapshot(root));
        Assert.Equal("1.1.0", Installed(root));
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(root, ".updates")));
    }

    [Fact]
    public void AnInterruptedApplyAndAnInterruptedRecoverStillEndInThePreviousRelease()
    {
        int placed = 0;
        // Throwing on the second progress call stops Apply in phase "install": the new app.exe is
        // in root, while lib/a.dll and old.dat are still in the backup.
        Assert.Throws<IOException>(() => new UpdateTransaction(root, p => { if (++placed == 2) throw new IOException("power lost"); }, null).Apply(staging, Release(staging, "1.1.0", "app.exe", "lib/a.dll", "new.dat")));
        Assert.NotEqual(before, Snapshot(root));
        // This Recover deletes the new files and saves phase "restore" before the callback throws.
        // The rerun below then only moves the backup back.
        Assert.Throws<IOException>(() => new UpdateTransaction(root, null, phase => { if (phase == "restore") throw new IOException("power lost"); }).Recover());
        new UpdateTransaction(root, null, null).Recover();
        Assert.Equal(before, Snapshot(root));
        Assert.Equal("1.0.0", Installed(root));
    }

    [Theory]
    [InlineData("../evil.dll", null, null)]
    [InlineData("/evil.dll", null, null)]
    [InlineData("lib\\evil.dll", null, null)]
    [InlineData("lib/./evil.dll", null, null)]
    [InlineData("APP.EXE", null, null)]
    [InlineData("extra.dll", "missing.exe", null)]
    [InlineData("extra.dll", null, "ABC")]
    public void ValidateRefusesManifestsThatCouldLeaveTheFolderOrClash(string path, string entryPoint, string sha256)
    {
        ReleaseManifest m = Release(staging, "1.1.0", "app.exe");
        // The extra entry reuses app.exe's digest unless a hash is given. Each case breaks one
        // rule: a ".." segment, an empty leading segment, a backslash, a "." segment, a case-only
        // clash with app.exe, a missing entry point, or a hash that is not 64 lowercase hex
        // digits.
        m.files = m.files.Concat(new[] { new ReleaseFile { path = path, bytes = 1, sha256 = sha256 ?? m.files[0].sha256 } }).ToArray();
        m.entryPoint = entryPoint ?? m.entryPoint;
        Assert.Throws<InvalidDataException>(() => UpdateTransaction.Validate(m));
    }
}
