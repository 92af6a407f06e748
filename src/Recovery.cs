/*
 * Runs as a console program that reads the /DIRPATH, /VERIFY, /CLEANUP and /? switches and builds
 * a DatabaseRecover for the given path. It then either reports the number of corrupted profiles as
 * the exit code or cleans profiles. Cleaning goes through Start, which prints a banner and waits
 * five seconds. It then cleans only dirty profiles, or every profile when /CLEANUP was given. An
 * exception raised while building or running the recovery is written to the error stream and
 * appended to a file in the temp folder, and the exit code is then 1.
 */
namespace Agilent.B1500.Library.Recovery {
using System;
using System.IO;
using System.Threading;

internal class Recovery {
    private static readonly string opDIRPATH = "DIRPATH";
    private static readonly string opVerify = "VERIFY";
    private static readonly string opCleanup = "CLEANUP";
    private static readonly string opHelp = "?";
    
    private readonly DatabaseRecover recover;
    /// <summary>
    /// Set from /CLEANUP. It makes Start clean all profiles even when none of them is dirty.
    /// </summary>
    private readonly bool force;

    private Recovery(DatabaseRecover recover, bool force) {
        this.recover = recover;
        this.force = force;
    }

    private void Start(TextWriter logger) {
        // Nothing is printed or cleaned when no profile exists, or when no profile is dirty and
        // cleanup is not forced.
        if (recover.ProfileCount == 0) {
            return;
        } else if (recover.CorruptedProfileCount == 0 && (! force)) {
            return;
        }

        logger.WriteLine("=============================================================");
        logger.WriteLine("       EasyEXPERT DATABASE RECOVERY UTILITY                  ");
        logger.WriteLine("=============================================================");
        logger.WriteLine("                                                             ");
        logger.WriteLine(" Your EasyEXPERT database need to be checked for consistency.");
        logger.WriteLine(" EasyEXPERT will now check it within 5 seceonds.             ");
        logger.WriteLine("                                                             ");
        logger.WriteLine(" ....                                                        ");
        logger.WriteLine(" Number of profiles              : {0}",  recover.ProfileCount);
        logger.WriteLine(" Number of profiles to be checked: {0}",  recover.CorruptedProfileCount);
        logger.WriteLine("");

        Thread.Sleep(5 * 1000); //5sec
        
        try {
            if (force) {
               recover.Cleanup(logger);
            } else {
                recover.Recover(logger);
            }
            
            // wait to be certified file is safely deleted
            Thread.Sleep(1 * 1000); // 1sec
        } catch {
            throw;
        }
    }

    private static int Main(string[] args) {
        ArgumentList p = new ArgumentList(args);

        // Exits with 1 and shows help when there are no arguments, or when neither DIRPATH nor "?"
        // is given. "/?" matches "?" once the slash has been trimmed.
        if (args.Length == 0 || (! p.Contains(opDIRPATH) && ! p.Contains(opHelp))) {
            PrintHelp(Console.Out);
            return 1;
        }

        if (p.Contains(opHelp)) {
            PrintHelp(Console.Out);
            return 0;
        }

        string dirPath = GetDirPath(p);
        bool verify = p.Contains(opVerify);
        bool cleanup = p.Contains(opCleanup);

        // VERIFY and CLEANUP given together are rejected: help is shown and the exit code is 1.
        if (verify) {
            if (cleanup) {
                PrintHelp(Console.Out);
                return 1;
            }
        }
        
        try {
            DatabaseRecover recover = new DatabaseRecover(dirPath);
            // Constructing DatabaseRecover can already write dirty markers, so even a verify run
            // may change the profile folders. The exit code is the number of dirty profiles, and 0
            // when there are none.
            if (verify) {
                return recover.CorruptedProfileCount; // 0 if no corrupted profile.
            }
            
            Recovery recovery = new Recovery(recover, cleanup);
            recovery.Start(Console.Out);
            return 0;
        }   catch (Exception e) {
            Console.Error.WriteLine(e);

            using (StreamWriter writer = new StreamWriter(Path.Combine(Path.GetTempPath(), "LibRcv.err"), true)) {
                writer.WriteLine(e);
            }
        }
        
        return 1;
    }

    private static string GetDirPath(ArgumentList args) {
        // A bare "/DIRPATH", or one with only spaces after the colon, gives an empty value and
        // throws.
        string dirPath = args.GetArgValue(opDIRPATH).Trim();
        if (dirPath == string.Empty) {
            throw new ArgumentException("No arg for DIRPATH");
        }
        return Path.GetFullPath(dirPath);
    }

    private static void PrintHelp(TextWriter writer) {
        writer.Write(
            "\r\n\r\n" +
            "LibRcv:\r\n" +
            "   This tool cleans up EasyEXPERT database for A.03.11 or later.\r\n" +
            "\r\n" +
            "USAGE:\r\n" +
            "\r\n" +
            "   LibRcv.exe /DIRPATH:PATH [/VERIFY] [/CLEANUP]\r\n" +
            "\r\n" +
            "      Clean up corrupted profiles in a database specified by PATH.\r\n      " +
            "\r\n" +
            "      OPTIONS:\r\n" +
            "         /VERIFY:  Exit status is 0 if OK, non-zero if database is corrupted.\r\n" +
            "\r\n" +
            "         /CLEANUP: Clean up all profiles.\r\n" +
            "   \r\n" +
            "\r\n" +
            "   LibRcv.exe /?\r\n" +
            "      Display this. \r\n" +
            "   \r\n" +
            "   Exit status is 0 if OK, 1 if serious trouble.\r\n" +
            "\r\n" +
            "(c) Copyright 2008 Agilent Technologies\r\n" +
            "\r\n");
    }
}
}
