/*
 * Drives the recovery program end to end through its real entry point and checks its exit status,
 * printed output and the files it leaves behind. Each test builds profile folders under a fresh
 * temp root, each with a SQLite profile.db listing module guids and a module folder of three
 * labelled files. Run swaps the console writers around the call and always restores them, and one
 * test swaps TMPDIR the same way. The file contents are labels, so ModuleFiles can show which
 * files survived.
 */
namespace Agilent.B1500.Library.Recovery.Tests {
using System;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using Xunit;

/// <summary>
/// Runs the program through its own entry point on folders of profiles made in a temp directory.
/// </summary>
public class RecoveryTests : IDisposable {
    /// <summary>
    /// xUnit builds a new instance per test, so every test gets its own empty root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("librcv").FullName;

    public void Dispose() {
        // Recursive delete clears the profiles and any LibRcv.err written there; it needs the
        // database files closed first.
        Directory.Delete(this.root, true);
    }

    // Calls Recovery.Main with the arguments a user types; returns its status and what it printed.
    private static int Run(out string output, params string[] args) {
        TextWriter oldOut = Console.Out, oldError = Console.Error;
        StringWriter writer = new StringWriter();
        Console.SetOut(writer);
        // Error text goes to a discarded writer so it stays out of the test runner's console.
        Console.SetError(new StringWriter());
        try {
            // Main takes one string[] parameter, so the array is wrapped in object[]; the int cast
            // expects Main to return an int status.
            return (int) typeof(ArgumentList).Assembly.EntryPoint.Invoke(null, new object[] { args });
        } finally {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            // Set in finally, so output is captured even when the invoked program throws.
            output = writer.ToString();
        }
    }

    private string DirPath {
        get { return "/DIRPATH:" + this.root; }
    }

    // Makes lib/kind/{GUID}/profile.db with a kept guid and any extra rows in modules, and a module
    // folder holding a file of the kept guid, a file of a guid not in modules and a file named no GUID.
    private string MakeProfile(string kind, params string[] extraRows) {
        string kept = Guid.NewGuid().ToString();
        // Folder names use the braced "B" format, while the kept guid is stored and used as a file
        // name in the bare default format.
        string profile = Path.Combine(this.root, "lib", kind, Guid.NewGuid().ToString("B"));
        string moduleDir = Path.Combine(profile, Guid.NewGuid().ToString("B"));
        Directory.CreateDirectory(moduleDir);
        // Pooling=False lets the file be released when this block ends, so Dispose can delete
        // root.
        using (SqliteConnection db = new SqliteConnection("Data Source=" + Path.Combine(profile, "profile.db") + ";Pooling=False")) {
            db.Open();
            SqliteCommand create = db.CreateCommand();
            create.CommandText = "CREATE TABLE modules (guid TEXT);";
            create.ExecuteNonQuery();
            // The kept guid is inserted first, then each extra row as given, which may be text
            // that is no guid at all.
            foreach (string guid in new[] { kept }.Concat(extraRows)) {
                SqliteCommand insert = db.CreateCommand();
                insert.CommandText = "INSERT INTO modules (guid) VALUES ($guid);";
                insert.Parameters.AddWithValue("$guid", guid);
                insert.ExecuteNonQuery();
            }
        }
        File.WriteAllText(Path.Combine(moduleDir, kept + ".dat"), "kept");
        File.WriteAllText(Path.Combine(moduleDir, Guid.NewGuid() + ".dat"), "stale");
        // Of the three files, only the "stale" one names a guid absent from the modules table.
        File.WriteAllText(Path.Combine(moduleDir, "notes.txt"), "no guid");
        return profile;
    }

    // The contents of the files left in the profile's module folder, sorted.
    private static string[] ModuleFiles(string profile) {
        // Reads the first subfolder only, since MakeProfile creates exactly one module folder per
        // profile.
        string[] contents = Array.ConvertAll(Directory.GetFiles(Directory.GetDirectories(profile)[0]), File.ReadAllText);
        Array.Sort(contents);
        return contents;
    }

    [Fact]
    public void HelpIsStatusZeroAndNoArgumentsStatusOne() {
        string output;
        Assert.Equal(0, Run(out output, "/?"));
        Assert.Contains("USAGE:", output);
        Assert.Equal(1, Run(out output));
        Assert.Contains("USAGE:", output);
    }

    [Fact]
    public void VerifyMarksJournalAndDeletionLogProfilesDirty() {
        string journal = MakeProfile("$cb88809e");
        string deletion = MakeProfile("$273d30b6");
        string clean = MakeProfile("$e6eb195e");
        // An empty journal file, or an empty deletion.log, is enough for /VERIFY to mark a profile
        // dirty.
        File.WriteAllText(Path.Combine(journal, "profile.db-journal"), "");
        File.WriteAllText(Path.Combine(deletion, "deletion.log"), "");

        string output;
        // Status 2 reports that dirty profiles were found; verification also deletes deletion.log
        // but leaves module files alone.
        Assert.Equal(2, Run(out output, DirPath, "/VERIFY"));
        Assert.True(File.Exists(Path.Combine(journal, "dirty")));
        Assert.True(File.Exists(Path.Combine(deletion, "dirty")));
        Assert.False(File.Exists(Path.Combine(deletion, "deletion.log")));
        Assert.False(File.Exists(Path.Combine(clean, "dirty")));
    }

    [Fact]
    public void RecoverCleansOnlyDirtyProfiles() {
        string dirty = MakeProfile("$cb88809e");
        string clean = MakeProfile("$e6eb195e");
        File.WriteAllText(Path.Combine(dirty, "deletion.log"), "");

        string output;
        // With no mode flag, only dirty profiles are cleaned: the stale file goes, the kept and
        // non-guid files stay, and the dirty marker is removed.
        Assert.Equal(0, Run(out output, DirPath));
        Assert.Contains("CLEANING UP " + dirty, output);
        Assert.DoesNotContain("CLEANING UP " + clean, output);
        Assert.Equal(new[] { "kept", "no guid" }, ModuleFiles(dirty));
        Assert.False(File.Exists(Path.Combine(dirty, "dirty")));
        Assert.Equal(new[] { "kept", "no guid", "stale" }, ModuleFiles(clean));
    }

    [Fact]
    public void CleanupCleansEveryProfile() {
        string first = MakeProfile("$273d30b6");
        string second = MakeProfile("$e6eb195e");

        string output;
        // /CLEANUP cleans profiles that have no dirty marker as well.
        Assert.Equal(0, Run(out output, DirPath, "/CLEANUP"));
        Assert.Equal(new[] { "kept", "no guid" }, ModuleFiles(first));
        Assert.Equal(new[] { "kept", "no guid" }, ModuleFiles(second));
    }

    [Fact]
    public void ArgumentKeysIgnoreLeadingSlashOrDashAndCase() {
        ArgumentList args = new ArgumentList(new[] { "-dirpath:C:\\x", "/Verify" });
        Assert.True(args.Contains("DIRPATH"));
        Assert.True(args.Contains("verify"));
        Assert.Equal("C:\\x", args.GetArgValue("DIRPATH"));
        Assert.False(args.Contains("CLEANUP"));
        // An absent key reads as an empty string, not null.
        Assert.Equal(string.Empty, args.GetArgValue("CLEANUP"));
    }

    [Fact]
    public void MainRefusesVerifyWithCleanupAndIgnoresFolderWithoutLib() {
        string output;
        Assert.Equal(1, Run(out output, DirPath, "/VERIFY", "/CLEANUP"));
        // Root has no lib folder here, so the run succeeds and prints nothing.
        Assert.Equal(0, Run(out output, DirPath));
        Assert.Equal(string.Empty, output);
    }

    [Fact]
    public void FailingProfileGivesStatusOneLogsErrorAndStaysDirty() {
        string profile = MakeProfile("$cb88809e", "not a guid");
        File.WriteAllText(Path.Combine(profile, "deletion.log"), "");
        string oldTemp = Environment.GetEnvironmentVariable("TMPDIR");
        // Points the temp directory at root so the error log lands where the test can read it.
        Environment.SetEnvironmentVariable("TMPDIR", this.root);
        try {
            string output;
            Assert.Equal(1, Run(out output, DirPath));
        } finally {
            Environment.SetEnvironmentVariable("TMPDIR", oldTemp);
        }
        // The non-guid row makes the run fail with a FormatException, which is logged to
        // LibRcv.err.
        Assert.Contains("FormatException", File.ReadAllText(Path.Combine(this.root, "LibRcv.err")));
        Assert.True(File.Exists(Path.Combine(profile, "dirty")));
    }
}
}
