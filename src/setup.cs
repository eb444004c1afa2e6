using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;

/// The Ixdetec Business installer.
/// It contains the installer itself (an embedded zip), so the only file a shop has to
/// download is this .exe. Double-click it.
internal static class Setup {
  /// Writes the message out, English first and then Bahasa Melayu.
  static void Say(string en, string ms) {
    Console.WriteLine(en);
    Console.WriteLine(ms);
  }

  /// Stop before the window closes, so the shop can actually read whatever went wrong.
  /// Silent when there is no console to wait on (redirected input, or no console at all).
  static void WaitKey() {
    try {
      if (Console.IsInputRedirected) {
        return;
      }
      Console.WriteLine();
      Console.WriteLine("Press any key to close. / Tekan mana-mana kekunci untuk tutup.");
      Console.ReadKey(true);
    } catch (Exception) {
    }
  }

  /// Quotes one argument for a Windows command line. A run of trailing backslashes is
  /// doubled so that it does not escape the closing quote.
  static void AddArg(StringBuilder sb, string a) {
    // An empty argument is dropped rather than passed on as "".
    if (a.Length == 0) {
      return;
    }
    int trailingBackslashes = 0;
    while (trailingBackslashes < a.Length && a[a.Length - 1 - trailingBackslashes] == '\\') {
      trailingBackslashes++;
    }
    // Without the doubling, an argument ending in C:\dir\ would end in \" and the quote would be
    // read as text.
    sb.Append(" \"").Append(a).Append('\\', trailingBackslashes).Append("\"");
  }

  /// A target=, data= or shortcutdir= with a relative path is resolved here, because the
  /// child process runs in the installer's folder, not in the folder the shop is standing in.
  static string PathArg(string a) {
    foreach (string name in new string[] { "target", "data", "shortcutdir" }) {
      string value = null;
      if (a.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase)) {
        value = a.Substring(name.Length + 1);
      } else if (a.StartsWith("/" + name + ":", StringComparison.OrdinalIgnoreCase)
          || a.StartsWith("-" + name + ":", StringComparison.OrdinalIgnoreCase)) {
        value = a.Substring(name.Length + 2);
      }
      if (value == null) {
        continue;
      }
      value = value.Trim();
      if (value.Length > 0) {
        try {
          value = Path.GetFullPath(value);
        } catch (Exception) {
        }
      }
      return name + "=" + value;
    }
    return a;
  }

  /// Puts a shop's own argument across to the installer.
  static void AddUserArg(StringBuilder sb, string a) {
    // Split on quote marks: the first field is passed whole, every later one word by word.
    // Where a quote mark stood, the field before it ends in a backslash.
    string[] fields = a.Split('"');
    for (int i = 0; i < fields.Length; i++) {
      // Every field except the last ends where a quote mark stood, so its last word gets the
      // backslash back. For example, a"b splits into "a" and "b", which become a\ and b.
      string sep = (i < fields.Length - 1) ? "\\" : "";
      if (i == 0) {
        if (fields[0].Length > 0) {
          AddArg(sb, PathArg(fields[0] + sep));
        }
      } else {
        string[] words = fields[i].Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        for (int w = 0; w < words.Length; w++) {
          AddArg(sb, PathArg(words[w] + ((w == words.Length - 1) ? sep : "")));
        }
      }
    }
  }

  static int Main(string[] args) {
    try {
      Console.Title = "Ixdetec Business - Setup / Pemasang";
    } catch (Exception) {
    }
    string tmp = null;
    int code = 1;
    try {
      Say("Ixdetec Business - preparing the installer...", "Ixdetec Business - menyediakan pemasang...");
      Console.WriteLine();

      tmp = Path.Combine(Path.GetTempPath(), "IxdetecBusinessSetup-" + Guid.NewGuid().ToString("N").Substring(0, 12));
      Directory.CreateDirectory(tmp);

      // The trailing separator stops a sibling folder that shares the prefix from passing the
      // containment check below.
      string tmpFull = Path.GetFullPath(tmp) + Path.DirectorySeparatorChar;
      using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip")) {
        if (payload == null) {
          throw new InvalidOperationException("payload");
        }
        using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read)) {
          foreach (ZipArchiveEntry entry in zip.Entries) {
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal)) {
              continue;
            }
            string dest = Path.GetFullPath(Path.Combine(tmp, entry.FullName.Replace('/', '\\')));
            // A zip entry whose name contains .. or a rooted path resolves outside the temporary
            // folder and stops the whole extraction.
            if (!dest.StartsWith(tmpFull, StringComparison.OrdinalIgnoreCase)) {
              throw new InvalidOperationException("path");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            entry.ExtractToFile(dest, false);
          }
        }
      }

      string installer = null;
      // Only first-level folders are searched, and the first one holding the batch file wins, so
      // the batch file must not sit at the zip's root.
      foreach (string dir in Directory.GetDirectories(tmp)) {
        string candidate = Path.Combine(dir, "Install Ixdetec Business.bat");
        if (File.Exists(candidate)) {
          installer = candidate;
          break;
        }
      }
      if (installer == null) {
        throw new InvalidOperationException("installer");
      }

      StringBuilder sb = new StringBuilder();
      foreach (string a in args) {
        AddUserArg(sb, a);
      }
      // terkini is always the last argument, after the shop's own ones.
      AddArg(sb, "terkini");

      ProcessStartInfo psi = new ProcessStartInfo();
      psi.FileName = Path.Combine(Environment.SystemDirectory, "cmd.exe");
      // cmd /c takes off the outer pair of quotes, which leaves the quoted batch path and its
      // arguments intact.
      psi.Arguments = "/c \"\"" + installer + "\"" + sb.ToString() + "\"";
      psi.UseShellExecute = false;
      psi.WorkingDirectory = Path.GetDirectoryName(installer);
      using (Process p = Process.Start(psi)) {
        p.WaitForExit();
        code = p.ExitCode;
      }
    } catch (Exception ex) {
      // An error while starting the child also ends here, so the exit code is 1 rather than the
      // child's.
      code = 1;
      Console.WriteLine();
      Say("ERROR: the installer could not be prepared. Nothing was installed.", "RALAT: pemasang tidak dapat disediakan. Tiada apa dipasang.");
      Console.WriteLine("  " + ex.GetType().Name + ": " + ex.Message);
      Say("Free some disk space, or download the installer again from www.installer-downloads.example/business", "Kosongkan sedikit ruang cakera, atau muat turun pemasang sekali lagi dari www.installer-downloads.example/business");
      WaitKey();
    } finally {
      // The folder is removed even after a failure, but only once the child has exited. Any error
      // from the delete is ignored, so a leftover folder never changes the exit code.
      if (tmp != null) {
        try {
          Directory.Delete(tmp, true);
        } catch (Exception) {
        }
      }
    }
    return code;
  }
}
