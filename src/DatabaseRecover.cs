/*
 * Finds the profile folders under the lib directory of a database path and holds one
 * ProfileRecover for each profile that has a profile database. The list is built once, in the
 * constructor. Building each ProfileRecover can write its dirty marker, so counts read afterwards
 * already reflect that. Recover passes only dirty profiles to ProfileRecover.Start, while Cleanup
 * passes every profile.
 */
namespace Agilent.B1500.Library.Recovery {
using System.IO;
using System.Collections.Generic;

/// <summary>
/// Recovers profiles
/// </summary>
public class DatabaseRecover {
    // contains profiles which subject to recover.
    private readonly List<ProfileRecover> recovers;

    // Constructs DatabaseRecover with Database(lib) directory path
    public DatabaseRecover(string dirPath) {
        // A relative dirPath is resolved against the current directory before "lib" is appended.
        string libDirectory = Path.Combine(Path.GetFullPath(dirPath), Traits.A_02_xx.LibDirectory);
        this.recovers = CollectProfiles(libDirectory);
    }

    /// Count of profiles, Clean or not.
    public int ProfileCount {
        get {
            return recovers.Count;
        }
    }

    /// Count of profiles corrupted.
    public int CorruptedProfileCount {
        // Counted anew on each read by checking each profile's dirty file on disk, so the value
        // drops once a recovery has deleted those files.
        get {
            int count = 0;

            foreach (ProfileRecover recover in recovers) {
                if (recover.IsDirty) {
                    ++ count;
                }
            }

            return count;
        }
    }

    /// Recover profiles
    public void Recover(TextWriter logger) {
        foreach (ProfileRecover recover in recovers) {
            if (recover.IsDirty) {
                recover.Start(logger);
            }
        }
    }

    /// Cleanup ALL profiles.
    public void Cleanup(TextWriter logger) {
        foreach (ProfileRecover recover in recovers) {
            recover.Start(logger);
        }
    }

    private class Traits {
        public class A_02_xx {
            public const string LibDirectory = "lib";
            public const string MachineProfile = "$273d30b6";
            public const string CommonProfile = "$cb88809e"; //common
            public const string PrivateProfile = "$e6eb195e";
        }
    }

    private static List<ProfileRecover> CollectProfiles(string libPath) {
        List<ProfileRecover> retVal = new List<ProfileRecover>();

        // A database without a lib folder yields no profiles, and so nothing to recover or clean.
        if (! Directory.Exists(libPath)) {
            return retVal;
        }
        
        string[] profileDirs = {
            Path.Combine(libPath, Traits.A_02_xx.MachineProfile),
            Path.Combine(libPath, Traits.A_02_xx.CommonProfile),
            Path.Combine(libPath, Traits.A_02_xx.PrivateProfile)
        };

        foreach (string dir in profileDirs) {
            if (Directory.Exists(dir)) {
                // Only subfolders named like a braced GUID are taken, and CreateRecover drops any
                // of them that lack a profile database.
                foreach (string profile in Directory.GetDirectories(dir, "{????????-????-????-????-????????????}")) {
                    ProfileRecover recover = ProfileRecover.CreateRecover(profile);
                    if (recover != null) {
                        retVal.Add(recover);
                    }
                }
            }
        }

        return retVal;
    }
}
}
