/*
 * Checks a downloaded installer and, unless asked only to verify, launches it elevated and silent.
 * Main parses four arguments (mode, path, SHA-256, version), checks the path's location for
 * installs, then holds the file open while VerifyInstaller compares the hash, runs WinVerifyTrust
 * through VerifyTrust, and matches the signer subject and the product name and version. Failures
 * before launch print one line and return 1. Once the installer has started, its exit code is
 * returned and the file is deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class SnugViewUpdate {
    /// <summary>
    /// Managed mirror of the native file-info structure passed to WinVerifyTrust; field order and
    /// sequential layout must match the native definition, and Size is set to this struct's
    /// marshalled size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustFile {
        public uint Size;
        public IntPtr Path;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    /// <summary>
    /// Managed mirror of the native trust-data structure; its fields must keep the native order,
    /// because WinVerifyTrust reads it by offset and stores its state handle in State for the later
    /// close call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData {
        public uint Size;
        public IntPtr PolicyCallback;
        public IntPtr SipClient;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr State;
        public IntPtr Url;
        public uint ProviderFlags;
        public uint UIContext;
        public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

    private const string Publisher = "CN=Jonas Weber, O=Jonas Weber, L=Springfield, S=ca, C=US";
    private const string InstallArguments = "/SP- /SILENT /NORESTART /UPDATE=1 /NORESTARTAPPLICATIONS";

    private static int Main(string[] arguments) {
        var installerStarted = false;
        string installerPath = null;
        try {
            // Verify-only mode skips the directory check below, so it accepts an installer at any
            // path.
            var verifyOnly = arguments.Length == 4 && arguments[0] == "--verify-only";
            if (arguments.Length != 4 || (!verifyOnly && arguments[0] != "--install")) {
                throw new ArgumentException("Expected --install or --verify-only, installer path, SHA-256, and version.");
            }
            installerPath = Path.GetFullPath(arguments[1]);
            if (!verifyOnly) {
                ValidateUpdateDirectory(installerPath, arguments[3]);
            }
            // The handle stays open through hashing, signature checks and launch, and
            // FileShare.Read refuses other writers meanwhile; it closes before the finally block
            // deletes the file.
            using (var installer = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                VerifyInstaller(installer, installerPath, arguments[2], arguments[3]);
                if (verifyOnly) {
                    Console.WriteLine("VERIFIED");
                    return 0;
                }
                var information = new ProcessStartInfo(installerPath, InstallArguments) {
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = Path.GetDirectoryName(installerPath),
                    WindowStyle = ProcessWindowStyle.Normal,
                };
                using (var process = Process.Start(information)) {
                    if (process == null) throw new IOException("Windows did not return an installer process.");
                    installerStarted = true;
                    Console.WriteLine("STARTED");
                    Console.Out.Flush();
                    process.WaitForExit();
                    // The installer's own exit code becomes this program's exit code.
                    return process.ExitCode;
                }
            }
        } catch (Exception exception) {
            if (!installerStarted) {
                // Carriage returns and newlines become spaces so the failure message prints as a
                // single output line.
                Console.WriteLine("Installation was not started: " + exception.Message.Replace('\r', ' ').Replace('\n', ' '));
                Console.Out.Flush();
            }
            return 1;
        } finally {
            // Deletion runs only after a successful start; delete failures are swallowed so they
            // cannot change the exit code.
            if (installerStarted) {
                try { File.Delete(installerPath); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }

    private static void ValidateUpdateDirectory(string path, string version) {
        var directory = Path.GetDirectoryName(path);
        // GetTempPath ends with a separator but GetDirectoryName does not, so it is trimmed; a
        // temp path of C:\Temp\ becomes C:\Temp for the comparison.
        var trustedTemp = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar);
        // The parent must be the temp folder itself, the folder name must carry the fixed prefix,
        // and the file name must embed the version argument exactly, so version 1.2.3 needs a name
        // containing -1.2.3-windows-x64-setup.exe.
        bool updateDirectory = string.Equals(Path.GetDirectoryName(directory), trustedTemp,
            StringComparison.OrdinalIgnoreCase) &&
            Path.GetFileName(directory).StartsWith("snugview-update-", StringComparison.Ordinal) &&
            string.Equals(Path.GetFileName(path), "SnugView-" + version + "-windows-x64-setup.exe", StringComparison.Ordinal);
        if (!updateDirectory ||
            (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0 ||
            (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) {
            throw new IOException("The installer must be in SnugView's temporary update directory.");
        }
    }

    private static void VerifyInstaller(FileStream file, string path, string expectedHash, string version) {
        using (var sha256 = SHA256.Create()) {
            // BitConverter yields dashed uppercase hex, such as bytes AB 01 giving AB-01, then
            // AB01, so the expected hash may be given in either case.
            var hash = BitConverter.ToString(sha256.ComputeHash(file)).Replace("-", "");
            if (!string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("Installer checksum mismatch.");
            }
        }
        VerifyTrust(path);
        // The signer certificate's subject must equal the Publisher constant character for
        // character, including field order and spacing.
        using (var signer = X509Certificate.CreateFromSignedFile(path))
        using (var certificate = new X509Certificate2(signer)) {
            if (!string.Equals(certificate.Subject, Publisher, StringComparison.Ordinal)) {
                throw new IOException("The installer does not have the SnugView publisher signature.");
            }
        }
        var product = FileVersionInfo.GetVersionInfo(path);
        // A missing name or version counts as empty, and surrounding whitespace is trimmed before
        // the exact comparisons.
        if (!string.Equals((product.ProductName ?? "").Trim(), "SnugView", StringComparison.Ordinal) ||
            !string.Equals((product.ProductVersion ?? "").Trim(), version, StringComparison.Ordinal)) {
            throw new IOException("The signed installer product or version does not match the update.");
        }
    }

    private static void VerifyTrust(string path) {
        var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
        var file = new TrustFile {
            Size = (uint)Marshal.SizeOf(typeof(TrustFile)),
            Path = Marshal.StringToCoTaskMemUni(path),
        };
        var fileData = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(TrustFile)));
        var data = new TrustData {
            Size = (uint)Marshal.SizeOf(typeof(TrustData)),
            UIChoice = 2,   // WTD_UI_NONE
            UnionChoice = 1, // WTD_CHOICE_FILE
            File = fileData,
            StateAction = 1, // WTD_STATEACTION_VERIFY
            ProviderFlags = 0x00002000 | 0x00000080, // disable MD2/MD4, revocation check excluding root
        };
        try {
            Marshal.StructureToPtr(file, fileData, false);
            // A window handle of -1 is passed together with the no-UI choice; any nonzero result
            // is reported in hex.
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            if (result != 0) {
                throw new IOException("The installer does not have a valid Windows Authenticode signature (0x" + result.ToString("X8") + ").");
            }
        } finally {
            // The close call runs whether or not verification succeeded, releasing the state the
            // verify call stored in data.State before the unmanaged buffers are freed.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            Marshal.FreeCoTaskMem(fileData);
            Marshal.FreeCoTaskMem(file.Path);
        }
    }
}
