/*
 * Marks a profile folder as dirty when a leftover journal or deletion log is found, and cleans a
 * profile by deleting module files that the profile database no longer lists. The constructor runs
 * PutDirtyFile, IsDirty checks for the dirty file, and Start opens the database and runs
 * CleanupProfile, which deletes the dirty file as its last step. A profile therefore stays dirty
 * until a cleanup finishes without an exception.
 */
namespace Agilent.B1500.Library.Recovery {
using System;
using System.Collections;
using System.IO;
using Agilent.B1500.Library.Schema;

/// <summary>
/// Profile Crash recover
/// </summary>
public class ProfileRecover {
    // DB Profile path
    private readonly string path;

    // Create ProfileCrashRecovery entry
    public ProfileRecover(string profPath) {
        this.path = profPath;
        PutDirtyFile(this.path);
    }

    /// Accessor to Profile Path.
    public string ProfilePath {
        get {
            return this.path;
        }
    }

    /// Returns true if profile is corrupted.
    public bool IsDirty {
        get {
            return File.Exists(Path.Combine(path, DbV3Profile.DirtyFile));
        }
    }

    /// Start recovering.
    public void Start(TextWriter logger) {
        logger.WriteLine("CLEANING UP {0}", this.path);

        using (DbCommandExecutor db = DbCommandExecutor.Open(Path.Combine(path, DbV3Profile.ProfileDb))) {
            CleanupProfile(db, logger);
        }
    }

    private void CleanupProfile(DbCommandExecutor executor, TextWriter logger) {
        logger.WriteLine("* COLLECTING MODULES ... ");
        Hashtable modules = new Hashtable();
        // The GUIDs from the modules table go into a Hashtable used as a set. Only the keys
        // matter, so each value is null.
        using (DbDataReader reader = executor.ExecuteQuery("SELECT guid FROM modules;")) {
            while (reader.Read()) {
                modules[new Guid(reader.GetString(0))] = null;
            }
        }
        logger.WriteLine("* {0} MODULES IN THIS PROFILE.", modules.Count);
        
        int deleteCount  = 0;
        string[] moduleDirs = Directory.GetDirectories(path, "{????????-????-????-????-????????????}");
        foreach (string moduleDir in moduleDirs) {
            foreach (string file in Directory.GetFiles(moduleDir)) {
                // A file belongs to the module whose GUID is the part of its name before the first
                // dot. A name that does not parse gives Guid.Empty, and that file is kept.
                Guid fileModule = ExtractGuid(Path.GetFileName(file));
                if (fileModule != Guid.Empty) {
                    if (! modules.Contains(fileModule)) {
                        // Delete obsoleted file
                        try {
                            // The count goes up before the delete is tried. A failed delete is
                            // ignored, and the loop goes on to the next file.
                            ++ deleteCount;
                            File.Delete(file);
                        } catch {
                            // ignore
                        }
                    }
                }
            }
        }
        logger.WriteLine("* DELETE {0} FILES.", deleteCount);

        // Only the effect of the command is needed, so its reader is disposed at once.
        executor.ExecuteQuery("VACUUM;").Dispose();

        // remove to let us know db cleaned up
        try {
            // Deleting the marker is what makes IsDirty false. It comes after the file pass and
            // the VACUUM, so an exception in either of them leaves the profile marked for the next
            // run.
            File.Delete(Path.Combine(path, DbV3Profile.DirtyFile));
        } catch {
            // ignore
        }        
    }

    /// Create an instance to recover profile.
    public static ProfileRecover CreateRecover(string profPath)
    {
        if (! Test(profPath))    {
            return null;
        }

        return new ProfileRecover(profPath);
    }

    private static bool Test(string profPath) {
        return File.Exists(Path.Combine(profPath, DbV3Profile.ProfileDb));
    }

    public class DbV3Profile {
        public const string ProfileDb = "profile.db";
        public const string JournalFile = "profile.db-journal";
        public const string DeletionLog = "deletion.log";
        public const string DirtyFile = "dirty";
    }

    private static Guid ExtractGuid(string filename)
    {
        try {
            // For a name with no dot, IndexOf gives -1 and Substring throws. The catch then
            // returns Guid.Empty, as it does for any prefix that is not a GUID.
            return new Guid(filename.Substring(0, filename.IndexOf('.')));
        } catch {
            // return Guid.Empty
        }
        return Guid.Empty;
    }
    
    /// <summary>
    /// A leftover journal or deletion log marks the profile dirty by appending the current time to
    /// the dirty file, which is created if needed. The deletion log is also removed, but the
    /// journal is left in place.
    /// </summary>
    private static void PutDirtyFile(string profPath) {
        string dirtyPath = Path.Combine(profPath, DbV3Profile.DirtyFile);
        
        string journalPath = Path.Combine(profPath, DbV3Profile.JournalFile);
        if (File.Exists(journalPath)) {
            using (StreamWriter writer = File.AppendText(dirtyPath)) {
                writer.WriteLine(DateTime.Now);
            }
        }

        string deletionLogPath = Path.Combine(profPath, DbV3Profile.DeletionLog);
        if (File.Exists(deletionLogPath)) {
            try {
                File.Delete(deletionLogPath);
            } catch {
                //ignore
            }

            using (StreamWriter writer = File.AppendText(dirtyPath)) {
                writer.WriteLine(DateTime.Now);
            }
        }
    }
}

}
