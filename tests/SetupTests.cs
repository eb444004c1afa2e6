/*
 * Runs the built Setup.exe under mono and checks its exit code, its English and Malay messages,
 * the command line it echoes, and that nothing is left in the temp folder. Each test gets a fresh
 * directory holding a "tmp" folder, passed as TMPDIR, and a "shop" folder, used as the working
 * directory. Run starts the process, reads all its output, and returns the exit code. Dispose
 * deletes the whole directory afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

/// Runs the built Setup.exe under Mono as a shop runs it, with the stand-ins in stubs/.
public class SetupTests : IDisposable {
  /// <summary>
  /// Climbs four levels from the test output folder (for example tests/bin/Debug/netX/) to the
  /// repository root.
  /// </summary>
  static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
  readonly string dir = Directory.CreateTempSubdirectory("setup-test-").FullName;
  readonly string tmp;
  readonly string work;

  public SetupTests() {
    tmp = Directory.CreateDirectory(Path.Combine(dir, "tmp")).FullName;
    work = Directory.CreateDirectory(Path.Combine(dir, "shop")).FullName;
  }

  public void Dispose() {
    Directory.Delete(dir, true);
  }

  /// Standard input is redirected, so a failure does not wait for a key.
  (int code, string output) Run(string tmpDir, bool stubsOnPath, params string[] args) {
    ProcessStartInfo psi = new ProcessStartInfo("mono");
    psi.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/Setup.exe"));
    foreach (string a in args) {
      psi.ArgumentList.Add(a);
    }
    psi.WorkingDirectory = work;
    psi.RedirectStandardInput = true;
    psi.RedirectStandardOutput = true;
    psi.Environment["MONO_IOMAP"] = "all";
    psi.Environment["TMPDIR"] = tmpDir;
    string path = Environment.GetEnvironmentVariable("PATH");
    // The failure test leaves stubs off PATH, and then expects a Win32Exception in the output.
    psi.Environment["PATH"] = stubsOnPath ? Path.Combine(Root, "stubs") + ":" + path : path;
    using (Process p = Process.Start(psi)) {
      // Output is read to the end before WaitForExit, so a full output pipe cannot block the child
      // while the test waits for it.
      string output = p.StandardOutput.ReadToEnd();
      p.WaitForExit();
      return (p.ExitCode, output);
    }
  }

  [Fact]
  public void InstallRunsTheBatchInATempFolderAndRemovesIt() {
    var (code, output) = Run(tmp, true);
    Assert.Equal(0, code);
    Assert.Contains("preparing the installer", output);
    Assert.Contains("menyediakan pemasang", output);
    Assert.Matches("cmd.exe /c " + tmp + "/IxdetecBusinessSetup-[0-9a-f]{12}/Ixdetec Business/Install Ixdetec Business.bat terkini\n", output);
    Assert.Empty(Directory.GetFileSystemEntries(tmp));
  }

  [Fact]
  public void ShopOptionsArriveAbsoluteAndQuoted() {
    var (code, output) = Run(tmp, true, "target=rel", "/data:rel2", "-shortcutdir:rel3", "foo\\", "", "a\"b c");
    Assert.Equal(0, code);
    // Relative values become absolute under the shop folder, the "/" and "-" option forms come out
    // as key=value, and the empty argument does not appear.
    Assert.Contains(".bat target=" + work + "/rel data=" + work + "/rel2 shortcutdir=" + work + "/rel3 foo\\ a\\ b c terkini\n", output);
  }

  [Fact]
  public void FailuresReportTheErrorAndRemoveTheTempFolder() {
    var (code, output) = Run(tmp, false);
    Assert.Equal(1, code);
    Assert.Contains("ERROR: the installer could not be prepared.", output);
    Assert.Contains("RALAT: pemasang tidak dapat disediakan.", output);
    Assert.Contains("Win32Exception: ", output);
    Assert.Empty(Directory.GetFileSystemEntries(tmp));

    // A plain file given as TMPDIR means no temp folder can be made inside it, so preparation
    // fails.
    string file = Path.Combine(dir, "file");
    File.WriteAllText(file, "");
    (code, output) = Run(file, true);
    Assert.Equal(1, code);
    Assert.Contains("ERROR: the installer could not be prepared.", output);
  }
}
