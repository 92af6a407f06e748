/*
 * Keeps command-line arguments in order without exact duplicates and looks them up by key, where
 * an argument such as "/DIRPATH:C:\data" has the key DIRPATH and the value "C:\data". Contains and
 * GetArgValue both find the argument through indexOf, and they match keys without regard to case
 * unless told otherwise.
 */
namespace Agilent.B1500.Library.Recovery {
using System;
using System.Collections.Specialized;

public class ArgumentList {
    private StringCollection argList;

    public ArgumentList() : this(null) {
    }

    public ArgumentList(string[] args) {
        argList = new StringCollection();
        AddArgs(args);
    }

    public void AddArgs(string[] args) {
        if (args != null && args.Length > 0) {
            foreach (string arg in args) {
                // Null, empty and exactly repeated strings are skipped, but "/dirpath:x" and
                // "/DIRPATH:x" are both kept, because StringCollection.Contains compares with
                // case.
                if (arg != null && arg.Length > 0 && ! this.argList.Contains(arg)) {
                    this.argList.Add(arg);
                }
            }
        }
    }

    public bool Contains(string argKey) {
        return this.Contains(argKey, false);
    }

    public bool Contains(string argKey, bool caseSensitive) {
        return ! (this.indexOf(argKey, caseSensitive) == -1);
    }

    public string GetArgValue(string argKey) {
        return this.GetArgValue(argKey, false);
    }

    public string GetArgValue(string argKey, bool caseSensitive) {
        int index = this.indexOf(argKey, caseSensitive);
        string retval = string.Empty;

        if (index != -1) {
            string a = this.argList[index];
            // The value is everything after the first colon, so later colons stay:
            // "/DIRPATH:C:\data" gives "C:\data". An argument without a colon, or a key that is
            // not found, gives an empty string.
            int p = a.IndexOf(':');
            if (p != -1) {
                retval = a.Substring(p + 1);
            }
        }

        return retval;
    }

    private int indexOf(string argKey, bool caseSensitive) {
        int retIdx = -1;
        if (argKey != null && argKey.Length > 0) {
            argKey = caseSensitive ? argKey : argKey.ToUpper();

            for (int idx = 0; idx < this.argList.Count; idx ++) {
                string a = this.argList[idx];
                // Any run of leading '/' or '-' characters is dropped, and the key is the text
                // before the first colon, so "--verify" and "/VERIFY:x" both match VERIFY. The
                // first match wins.
                a    = a.TrimStart("/-".ToCharArray());
                string s = a.Split(':')[0];
                s    = caseSensitive ? s : s.ToUpper();

                if (s == argKey) {
                    retIdx = idx;
                    break;
                }
            }
        }

        return retIdx;
    }

    public override string ToString() {
        string retval = string.Empty;

        if (this.argList.Count > 0) {
            retval += this.argList[0];
            for (int idx = 1; idx < this.argList.Count; idx ++) {
                retval += ", " + this.argList[idx];
            }
        } else {
            retval += "(none)";
        }

        return retval;
    }
}
}
