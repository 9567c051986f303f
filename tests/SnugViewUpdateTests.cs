/*
 * Builds signed and unsigned copies of a tiny installer once per test class, then runs the updater
 * under mono against copies of them and checks its one-line stdout, its exit code and whether the
 * installer file remains. The fixture compiles the installer with mcs, creates a test root with
 * openssl and signs two copies with leaf certificates from that root. Each test gets its own
 * temporary directory, passed to the child as TMPDIR. WINTRUST_CAFILE points at the fixture's root
 * so the updater can accept the test signatures.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Xunit;

/// <summary>Signed and unsigned test installers, a test root and two code-signing certificates.</summary>
public sealed class Fixtures : IDisposable {
    /// <summary>
    /// Shared by every test in the class, and removed with all its contents in Dispose.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("snugview-tests-").FullName;
    public string Signed => Path.Combine(Folder, "signed.exe");
    public string Unsigned => Path.Combine(Folder, "unsigned.exe");
    public string OtherSubject => Path.Combine(Folder, "other.exe");

    public Fixtures() {
        // The installer records its arguments in a file beside itself and exits with 7, so tests
        // can check the silent-install switches and that the updater passes on the installer's
        // exit code.
        File.WriteAllText(Path.Combine(Folder, "installer.cs"), """
            using System.Reflection;
            [assembly: AssemblyProduct("SnugView")]
            [assembly: AssemblyInformationalVersion("1.2.3")]
            class Installer {
                static int Main(string[] arguments) {
                    System.IO.File.WriteAllText(typeof(Installer).Assembly.Location + ".txt", string.Join(" ", arguments));
                    return 7;
                }
            }
            """);
        Run("mcs", "-out:unsigned.exe", "installer.cs");
        // Self-signed root that the leaf certificates in Sign are issued from.
        Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", "/CN=SnugView Test Root",
            "-keyout", "root.key", "-out", "root.pem");
        // Both leaves chain to the same root and differ only in subject, so the other copy
        // isolates the publisher check from chain validation.
        Sign("/C=US/ST=ca/L=Springfield/O=Jonas Weber/CN=Jonas Weber", Signed);
        Sign("/C=US/ST=ca/L=Springfield/O=Someone Else/CN=Someone Else", OtherSubject);
    }

    private void Sign(string subject, string output) {
        // The key and certificate files are overwritten on each call, so each certificate is used
        // right after it is made and before the next call to Sign.
        Run("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "2", "-subj", subject,
            "-CA", "root.pem", "-CAkey", "root.key", "-addext", "basicConstraints=CA:FALSE",
            "-addext", "extendedKeyUsage=codeSigning", "-keyout", "signer.key", "-out", "signer.pem");
        Run("osslsigncode", "sign", "-certs", "signer.pem", "-key", "signer.key", "-in", "unsigned.exe", "-out", output);
    }

    private void Run(string program, params string[] arguments) {
        var start = new ProcessStartInfo(program, arguments) {
            WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(start)!;
        // Stdout is drained asynchronously while stderr is read, so a child filling one pipe
        // cannot block while the other is being read.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException(program + " failed: " + output.Result + error);
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

public sealed class SnugViewUpdateTests : IClassFixture<Fixtures>, IDisposable {
    /// <summary>
    /// Resolved from the test output directory back to the updater's Debug net48 build.
    /// </summary>
    private static readonly string Program = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../src/bin/Debug/net48/SnugViewUpdate.exe"));
    private readonly Fixtures fixtures;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets a fresh TMPDIR.
    /// </summary>
    private readonly string temp = Directory.CreateTempSubdirectory("snugview-tmp-").FullName;

    public SnugViewUpdateTests(Fixtures fixtures) => this.fixtures = fixtures;

    public void Dispose() => Directory.Delete(temp, true);

    /// <summary>
    /// Produces uppercase hex; the verify-only test passes it lowercased.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));

    /// <summary>Copies an installer to a new path under the child's TMPDIR.</summary>
    private string Copy(string installer, string relativePath) {
        var path = Path.Combine(temp, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.Copy(installer, path);
        return path;
    }

    private (string Output, int ExitCode) Start(params string[] arguments) {
        var start = new ProcessStartInfo("mono", new[] { Program }.Concat(arguments)) { RedirectStandardOutput = true };
        start.Environment["WINTRUST_CAFILE"] = Path.Combine(fixtures.Folder, "root.pem");
        start.Environment["TMPDIR"] = temp;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, process.ExitCode);
    }

    private void AssertRefused(string path, string reason, params string[] arguments) {
        var (output, exitCode) = Start(arguments);
        // A refusal is the reason alone on stdout with exit code 1, and the installer file must
        // not have been deleted.
        Assert.Equal("Installation was not started: " + reason + "\n", output);
        Assert.Equal(1, exitCode);
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void VerifyOnlyAcceptsAGoodInstallerAnywhereAndKeepsIt() {
        var path = Copy(fixtures.Signed, "anywhere/installer.exe");
        // Verify-only accepts a file outside any update folder and a lowercase hash, and leaves
        // the file in place.
        Assert.Equal(("VERIFIED\n", 0), Start("--verify-only", path, Hash(path).ToLowerInvariant(), "1.2.3"));
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void InstallStartsTheInstallerSilentlyReturnsItsCodeAndDeletesIt() {
        var path = Copy(fixtures.Signed, "snugview-update-x/SnugView-1.2.3-windows-x64-setup.exe");
        // The exit code 7 comes from the installer, which shows the updater waits for it and
        // returns its code.
        Assert.Equal(("STARTED\n", 7), Start("--install", path, Hash(path), "1.2.3"));
        Assert.Equal("/SP- /SILENT /NORESTART /UPDATE=1 /NORESTARTAPPLICATIONS", File.ReadAllText(path + ".txt"));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void WrongArgumentsAreRefused() {
        var path = Copy(fixtures.Signed, "snugview-update-x/SnugView-1.2.3-windows-x64-setup.exe");
        const string usage = "Expected --install or --verify-only, installer path, SHA-256, and version.";
        // Three arguments or an unknown mode both give the usage message.
        AssertRefused(path, usage, "--install", path, Hash(path));
        AssertRefused(path, usage, "--run", path, Hash(path), "1.2.3");
    }

    [Fact]
    public void InstallOutsideTheUpdateFolderOrUnderAnotherVersionsNameIsRefused() {
        const string reason = "The installer must be in SnugView's temporary update directory.";
        var outside = Copy(fixtures.Signed, "elsewhere/SnugView-1.2.3-windows-x64-setup.exe");
        AssertRefused(outside, reason, "--install", outside, Hash(outside), "1.2.3");
        // The file name carries 1.2.2 while 1.2.3 is requested, so it is refused even inside an
        // update folder.
        var misnamed = Copy(fixtures.Signed, "snugview-update-x/SnugView-1.2.2-windows-x64-setup.exe");
        AssertRefused(misnamed, reason, "--install", misnamed, Hash(misnamed), "1.2.3");
    }

    [Fact]
    public void InstallersThatFailACheckAreRefused() {
        var signed = Copy(fixtures.Signed, "snugview-update-x/SnugView-1.2.3-windows-x64-setup.exe");
        // Sixty-four zeros is well-formed hex that cannot match the real digest.
        AssertRefused(signed, "Installer checksum mismatch.", "--install", signed, new string('0', 64), "1.2.3");
        // The embedded version is 1.2.3, so requesting 1.2.4 fails the product or version check.
        AssertRefused(signed, "The signed installer product or version does not match the update.",
            "--verify-only", signed, Hash(signed), "1.2.4");
        // Each case uses a separate update folder, so the files do not collide within the shared
        // temp directory.
        var unsigned = Copy(fixtures.Unsigned, "snugview-update-y/SnugView-1.2.3-windows-x64-setup.exe");
        AssertRefused(unsigned, "The installer does not have a valid Windows Authenticode signature (0x800B0004).",
            "--install", unsigned, Hash(unsigned), "1.2.3");
        var other = Copy(fixtures.OtherSubject, "snugview-update-z/SnugView-1.2.3-windows-x64-setup.exe");
        AssertRefused(other, "The installer does not have the SnugView publisher signature.",
            "--install", other, Hash(other), "1.2.3");
    }
}
