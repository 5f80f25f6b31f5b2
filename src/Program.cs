/*
 * Starts an embedded application payload after an optional license or device-trial check, waits
 * for it to exit, then removes what it created. Main first takes a named mutex derived from the
 * wrapper path so only one copy of this wrapper runs at a time. It then asks LicenseChecker for a
 * result and extracts the embedded Payload.zip in one of two places. The first is beside the
 * wrapper, with a hidden manifest listing the files it owns; the second is a fresh per-run folder
 * under local app data. Next it writes a launch-info file into an ASCII-only folder and starts a
 * named-pipe server that hands a random nonce to a client that sends the session id. The child
 * receives the nonce, session, pipe name and info path through environment variables. The finally
 * block repeats the cleanup and releases the mutex however Main exits.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.IO.Pipes;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TellaTro.Licensing;
using TellaTro.Licensing.Licensing;
using TellaTro.Licensing.Models;

internal static class Program
{
    /// <summary>
    /// Win32 MessageBox type flags. They are OR'ed together to choose the single OK button and the
    /// warning or error icon.
    /// </summary>
    private const uint MB_OK = 0;
    private const uint MB_ICONWARNING = 0x30;
    private const uint MB_ICONERROR = 0x10;

    /// <summary>
    /// LicenseEnabled false skips the license block entirely. DeviceTrialEnabled lets a missing
    /// license.fdl fall back to a device trial. ExtractInWorkingDirectory chooses manifest-tracked
    /// extraction beside the wrapper over a per-run folder under local app data.
    /// </summary>
    private static readonly bool LicenseEnabled = true;
    private static readonly bool DeviceTrialEnabled = true;
    private static readonly bool ExtractInWorkingDirectory = true;
    /// <summary>
    /// These settings are stored as Base64 of UTF-8 text and decoded through D. Text that is not
    /// valid Base64 makes D throw FormatException.
    /// </summary>
    private static readonly string Product = D("__PRODUCT_B64__");
    private static readonly string PayloadFolderName = D("__PAYLOAD_FOLDER_B64__");
    private static readonly string TargetRelativePath = D("__TARGET_RELATIVE_PATH_B64__");
    private static readonly string MissingLicenseTitle = D("__MISSING_LICENSE_TITLE_B64__");
    private static readonly string MissingLicenseMessage = D("__MISSING_LICENSE_MESSAGE_B64__");

    /// <summary>
    /// Every call passes IntPtr.Zero as the owner window and ignores the returned button id.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    [STAThread]
    private static int Main()
    {
        // These are declared outside the try so the finally block can clean up whatever was
        // created before a failure. Each stays null or false when its step was never reached.
        Mutex? singleInstance = null;
        bool ownsMutex = false;
        CancellationTokenSource? cts = null;
        string? manifestPath = null;
        string? launchInfoPath = null;
        string? sessionDir = null;
        string? extractRoot = null;

        try
        {
            // Exit code 30 is used both here and when the product name fails validation.
            if (!OperatingSystem.IsWindows())
            {
                return 30;
            }

            // ProcessPath is preferred and the main module file is the fallback. If neither is
            // available, the exception reaches the catch block and the exit code is 99.
            string wrapperPath = Environment.ProcessPath
                ?? Process.GetCurrentProcess().MainModule?.FileName
                ?? throw new InvalidOperationException("Unable to determine wrapper path.");

            string wrapperDir = Path.GetDirectoryName(wrapperPath)
                ?? throw new InvalidOperationException("Unable to determine wrapper directory.");

            // Whether this file exists decides between a license check and a device-trial attempt.
            string defaultLicensePath = Path.Combine(wrapperDir, "license.fdl");

            // Instance mutex: global inside the current logon session.
            // Hash the wrapper path so two different wrapped apps can run together
            // without sharing a mutex name.
            string wrapperHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(wrapperPath).ToUpperInvariant() + "|" + Product))
            )[..32];
            // Example: the 64-hex-digit SHA-256 of the upper-cased full path, plus "|" and the
            // product, is cut to 32 digits and appended to the prefix. Upper-casing lets paths
            // that differ only in letter case share one mutex.
            string mutexName = @"Local\TellaTro.Wrapper." + wrapperHash;
            // This requests initial ownership. ownsMutex is false when another process already
            // holds the name, and only the owner releases the mutex in the finally block.
            singleInstance = new Mutex(true, mutexName, out ownsMutex);

            if (!ownsMutex)
            {
                MessageBoxW(
                    IntPtr.Zero,
                    "This application is already running.",
                    Product,
                    MB_OK | MB_ICONWARNING);
                return 40;
            }

            string? licenseType = null;

            if (LicenseEnabled)
            {
                // TryConfigure rejects an empty, over-100-character or control-character name. The
                // failure is shown with the generic licensing title because InternalError is not a
                // mapped case.
                if (!ProductInfo.TryConfigure(Product, out string productConfigurationError))
                {
                    ShowLicenseFailure(ExitCode.InternalError, deviceTrialAttempt: false);
                    return 30;
                }

                var checker = new LicenseChecker();
                bool deviceTrialAttempt = false;
                CheckResult result;
                // Order of precedence: a license file beside the wrapper is checked first, then a
                // device trial if enabled, otherwise exit 10. Main is synchronous, so the async
                // checks are blocked on with GetResult.
                if (File.Exists(defaultLicensePath))
                {
                    result = checker.CheckAsync(defaultLicensePath).GetAwaiter().GetResult();
                }
                else if (DeviceTrialEnabled)
                {
                    deviceTrialAttempt = true;
                    result = checker.CheckDeviceTrialAsync().GetAwaiter().GetResult();
                }
                else
                {
                    ShowLicenseFailure(ExitCode.LicenseMissing, deviceTrialAttempt: false);
                    return 10;
                }

                // An invalid result's ExitCode becomes the process exit code. For
                // trial-unavailable, the checker's own message is shown instead of
                // MissingLicenseMessage.
                if (!result.IsValid)
                {
                    if (result.ExitCode == ExitCode.DeviceTrialUnavailable)
                    {
                        MessageBoxW(
                            IntPtr.Zero,
                            result.Message,
                            "Winlator trial unavailable",
                            MB_OK | MB_ICONWARNING);
                    }
                    else
                    {
                        ShowLicenseFailure(result.ExitCode, deviceTrialAttempt);
                    }

                    return (int)result.ExitCode;
                }

                licenseType = result.LicenseType;
            }

            // Each product gets a stable owned cache folder so payloads can be
            // cleaned up even when they live alongside the wrapper.
            string productFolderName = Sanitize(Product);
            // In per-run mode this stays null. In manifest mode it receives the exact relative
            // paths written to the manifest.
            List<string>? extractedRelativeFiles = null;
            if (ExtractInWorkingDirectory)
            {
                sessionDir = wrapperDir;
                // Example: Product "My App" sanitizes to My_App, giving .My_App.fdpayload.manifest
                // in the wrapper folder.
                manifestPath = Path.Combine(wrapperDir, "." + productFolderName + ".fdpayload.manifest");

                // Remove files from the previous manifest first. This cleans up
                // the payload without using an app-specific file denylist.
                var manifestOwnedPayloadFiles = ReadManifestOwnedFiles(manifestPath);
                // The owned set must be read before this call, because cleanup deletes the
                // manifest once everything is removed. Files that cleanup could not delete stay in
                // the set, and extraction may overwrite them.
                CleanupFromManifest(wrapperDir, manifestPath);

                // The embedded zip is copied to a uniquely named temp file. The finally block
                // deletes that file even when extraction throws.
                string payloadZipExtract = Path.Combine(Path.GetTempPath(), "FDPayload_" + Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    ExtractResource("Payload.zip", payloadZipExtract);

                    extractedRelativeFiles = ExtractPayloadWithManifest(payloadZipExtract, wrapperDir, wrapperPath, manifestOwnedPayloadFiles);
                }
                finally
                {
                    TryDelete(payloadZipExtract);
                }
                // This runs only when extraction returned. It lists identical files that were kept
                // as well as newly written ones, so the next run treats them all as owned.
                WriteManifest(manifestPath, extractedRelativeFiles);
            }
            else
            {
                // A new GUID folder each run keeps runs of the same product apart. The whole
                // extractRoot is deleted after the child exits.
                string baseDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "TellaTro",
                    "WrapperRuntime",
                    productFolderName,
                    Guid.NewGuid().ToString("N")
                );

                extractRoot = baseDir;
                sessionDir = Path.Combine(baseDir, PayloadFolderName);
                Directory.CreateDirectory(sessionDir);

                string payloadZipExtract = Path.Combine(baseDir, "Payload.zip");
                ExtractResource("Payload.zip", payloadZipExtract);

                ZipFile.ExtractToDirectory(payloadZipExtract, sessionDir, overwriteFiles: true);
                TryDelete(payloadZipExtract);
            }

            // The session id names both the pipe and the launch-info file. The 32 random bytes
            // become a 64-hex-character nonce.
            string sessionId = Guid.NewGuid().ToString("N");
            byte[] nonceBytes = RandomNumberGenerator.GetBytes(32);
            string nonce = Convert.ToHexString(nonceBytes);
            string pipeName = "TellaTro.Launch." + sessionId;

            string sessionParent = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TellaTro",
                "LaunchSessions",
                productFolderName
            );
            Directory.CreateDirectory(sessionParent);

            // Use the Win32 8.3 short path for the session parent to get a true ASCII path.
            if (!IsAsciiOnly(sessionParent))
            {
                // The fallback applies when no short name exists or the short name is still
                // non-ASCII, for example when 8.3 names are disabled on the volume. It uses a
                // common app data folder named by the first 16 hex digits of the product hash; a
                // non-ASCII result there throws, giving exit 99.
                string shortParent = TryGetAsciiShortPath(sessionParent);
                if (!string.IsNullOrWhiteSpace(shortParent))
                {
                    sessionParent = shortParent;
                }
                else
                {
                    string machineKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Product)))[..16];
                    sessionParent = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "TellaTroLaunchSessions",
                        machineKey
                    );
                    if (!IsAsciiOnly(sessionParent))
                    {
                        throw new IOException("Unable to create an ASCII-safe launch-session path.");
                    }
                    Directory.CreateDirectory(sessionParent);
                }
            }

            // The launch-info file is named by the session id plus .fdlaunch.
            launchInfoPath = Path.Combine(sessionParent, sessionId + ".fdlaunch");

            // key=value lines without a BOM, with version=1 first. The child is given this path in
            // FD_LAUNCH_INFO.
            File.WriteAllText(
                launchInfoPath,
                string.Concat(
                    "version=1", Environment.NewLine,
                    "session=", sessionId, Environment.NewLine,
                    "nonce=", nonce, Environment.NewLine,
                    "pipe=", pipeName, Environment.NewLine,
                    "wrapperPid=", Environment.ProcessId.ToString(), Environment.NewLine
                ),
                new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)
            );

            cts = new CancellationTokenSource();

            // The server is started before the child so the pipe name exists when the child
            // connects. It is only waited on after the child exits.
            var pipeTask = RunNoncePipeServerAsync(pipeName, sessionId, nonce, cts.Token);

            string targetExe;
            if (string.IsNullOrWhiteSpace(sessionDir))
            {
                throw new InvalidOperationException("Payload working directory was not initialized.");
            }

            // The target must resolve inside the payload folder. A value such as ..\other.exe
            // resolves outside payloadRoot and gives exit 90.
            targetExe = Path.GetFullPath(Path.Combine(sessionDir, TargetRelativePath));

            // The trailing separator stops a sibling folder such as C:\AppX from passing the
            // prefix test for C:\App.
            string payloadRoot = Path.GetFullPath(sessionDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
            if (!targetExe.StartsWith(payloadRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(targetExe))
            {
                MessageBoxW(
                    IntPtr.Zero,
                    "The wrapped application payload could not be located.",
                    "TellaTro Wrapper",
                    MB_OK | MB_ICONERROR);
                return 90;
            }

            // UseShellExecute must be false for the psi.Environment entries below to reach the
            // child.
            var psi = new ProcessStartInfo
            {
                FileName = targetExe,
                WorkingDirectory = sessionDir,
                UseShellExecute = false
            };

            // The child inherits the wrapper's environment, with these variables added or
            // replaced.
            psi.Environment["FD_LAUNCH_NONCE"] = nonce;
            psi.Environment["FD_LAUNCH_SESSION"] = sessionId;
            psi.Environment["FD_LAUNCH_PIPE"] = pipeName;
            psi.Environment["FD_LAUNCH_INFO"] = launchInfoPath;
            psi.Environment["FD_WRAPPER_PID"] = Environment.ProcessId.ToString();

            // Any other value, including null when licensing is off, leaves FD_LICENSE_TYPE unset
            // by this code.
            if (licenseType == "personal" || licenseType == "sharedTrial" || licenseType == "deviceTrial")
            {
                psi.Environment["FD_LICENSE_TYPE"] = licenseType;
            }

            var process = Process.Start(psi);

            try
            {
                if (process == null)
                {
                    MessageBoxW(
                        IntPtr.Zero,
                        "The wrapped application could not be started.",
                        "TellaTro Wrapper",
                        MB_OK | MB_ICONERROR);
                    return 91;
                }

                // This blocks until the child exits. The child's exit code becomes the wrapper's
                // exit code.
                process.WaitForExit();
                int exitCode = process.ExitCode;

                // Cancelling ends the pipe loop. The one-second wait, with its exceptions ignored,
                // keeps a stalled pipe from holding the wrapper open.
                cts.Cancel();

                try
                {
                    pipeTask.Wait(millisecondsTimeout: 1000);
                }
                catch
                {
                    // ignore
                }

                // The finally block repeats this cleanup. The repeat does no harm because
                // CleanupFromManifest returns when the manifest is gone and TryDelete checks that
                // the file exists.
                if (ExtractInWorkingDirectory && !string.IsNullOrWhiteSpace(manifestPath))
                {
                    CleanupFromManifest(wrapperDir, manifestPath);
                }
                else if (!string.IsNullOrWhiteSpace(extractRoot))
                {
                    TryDeleteDirectory(extractRoot);
                }

                if (!string.IsNullOrWhiteSpace(launchInfoPath))
                {
                    TryDelete(launchInfoPath);
                }

                return exitCode;
            }
            finally
            {
                process?.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Any exception from the steps above shows its message and returns 99.
            MessageBoxW(
                IntPtr.Zero,
                "The wrapped application could not be started.\r\n\r\n" + ex.Message,
                "TellaTro Wrapper",
                MB_OK | MB_ICONERROR);
            return 99;
        }
        finally
        {
            // Cancel is repeated here for exits that skipped the normal path. Its errors are
            // swallowed so the remaining cleanup still runs.
            if (cts is not null)
            {
                try { cts.Cancel(); } catch { }
                cts.Dispose();
            }

            if (!string.IsNullOrWhiteSpace(launchInfoPath))
            {
                TryDelete(launchInfoPath);
            }

            try
            {
                // The try block's wrapperDir is out of scope here, so it is recomputed. If no path
                // is found, GetDirectoryName of an empty string gives null and the manifest
                // cleanup is skipped.
                string? wrapperDir = Path.GetDirectoryName(Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName ?? "");
                if (ExtractInWorkingDirectory && !string.IsNullOrWhiteSpace(wrapperDir) && !string.IsNullOrWhiteSpace(manifestPath))
                {
                    CleanupFromManifest(wrapperDir, manifestPath);
                }
                else if (!ExtractInWorkingDirectory && !string.IsNullOrWhiteSpace(extractRoot))
                {
                    TryDeleteDirectory(extractRoot);
                }
            }
            catch { }

            if (singleInstance is not null)
            {
                // Releasing a mutex this thread does not own throws, so the release happens only
                // when ownership was obtained.
                if (ownsMutex)
                {
                    try { singleInstance.ReleaseMutex(); } catch { }
                }
                singleInstance.Dispose();
            }
        }
    }
    /// <summary>
    /// The body is always MissingLicenseMessage; only the title changes with the exit code.
    /// </summary>
    private static void ShowLicenseFailure(ExitCode exitCode, bool deviceTrialAttempt)
    {
        string title = GetLicenseFailureTitle(exitCode, deviceTrialAttempt);
        MessageBoxW(IntPtr.Zero, MissingLicenseMessage, title, MB_OK | MB_ICONERROR);
    }

    /// <summary>
    /// LicenseExpired is the only code whose title depends on whether a device trial was attempted.
    /// Any unmapped code gets "Licensing error".
    /// </summary>
    private static string GetLicenseFailureTitle(ExitCode exitCode, bool deviceTrialAttempt)
    {
        return exitCode switch
        {
            ExitCode.LicenseMissing => "License not found",
            ExitCode.LicenseMalformed => "License file is invalid",
            ExitCode.LicenseInvalid => "License invalid",
            ExitCode.WrongDevice => "License is for another device",
            ExitCode.LicenseDisabledOrRevoked => "License disabled or revoked",
            ExitCode.LicenseExpired => deviceTrialAttempt ? "Trial expired" : "License expired",
            ExitCode.InternetRequired => "Internet connection required",
            ExitCode.LocalActivationInvalid => "Local activation is invalid",
            ExitCode.ClockRollbackDetected => "System clock verification failed",
            ExitCode.DeviceTrialUnavailable => "Winlator trial unavailable",
            _ => "Licensing error"
        };
    }

    private static async Task RunNoncePipeServerAsync(
        string pipeName,
        string sessionId,
        string nonce,
        CancellationToken cancellationToken)
    {
        // Each pass serves one client on a fresh server instance. The instance is disposed at the
        // end of the pass, so a new one is waiting for the next client.
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    maxNumberOfServerInstances: 4,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous);

                // Cancellation while waiting raises OperationCanceledException, which ends the
                // loop.
                await pipe.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);

                using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, leaveOpen: true)
                {
                    AutoFlush = true
                };

                // ReadLineAsync returns null if the client disconnects without sending a line.
                // Null never matches the request, so the DENIED branch runs.
                string? request = await reader.ReadLineAsync().ConfigureAwait(false);

                // The match is exact and ordinal: "GET " followed by the session id, with no extra
                // spaces and no difference in case.
                if (string.Equals(request, "GET " + sessionId, StringComparison.Ordinal))
                {
                    await writer.WriteLineAsync(nonce).ConfigureAwait(false);
                }
                else
                {
                    await writer.WriteLineAsync("DENIED").ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any other error, such as a broken pipe, waits 50 ms before a new instance is
                // created. A cancellation during that delay ends the loop.
                try
                {
                    await Task.Delay(50, cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// For every file entry: the path must stay under destinationRoot and must not be the wrapper;
    /// an identical existing file is kept; a differing existing file is replaced only if the
    /// previous manifest listed it; a missing file is written. Any rule violation throws and stops
    /// the remaining entries.
    /// </summary>
    private static List<string> ExtractPayloadWithManifest(
        string zipPath,
        string destinationRoot,
        string wrapperPath,
        HashSet<string> staleOwnedFiles)
    {
        var extractedFiles = new List<string>();

        using var archive = ZipFile.OpenRead(zipPath);
        string rootPrefix = Path.GetFullPath(destinationRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
        string fullWrapperPath = Path.GetFullPath(wrapperPath);

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            // Directory entries have an empty Name and are skipped. Folders are created for each
            // file's parent instead.
            if (string.IsNullOrEmpty(entry.Name))
            {
                continue;
            }

            // Zip names use '/'. Converting them gives the same form that ReadManifestOwnedFiles
            // produces, so the staleOwnedFiles lookup matches.
            string relativePath = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            string destinationPath = Path.GetFullPath(Path.Combine(destinationRoot, relativePath));

            // Entries such as ../x that resolve outside the root are rejected before anything is
            // written for them.
            if (!destinationPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Invalid payload path.");
            }

            if (destinationPath.Equals(fullWrapperPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Payload attempted to overwrite the running wrapper.");
            }

            string? destinationDirectory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(destinationDirectory))
            {
                Directory.CreateDirectory(destinationDirectory);
            }

            if (File.Exists(destinationPath))
            {
                // An identical file is listed as owned without being rewritten, so a file that is
                // open elsewhere does not block the launch.
                if (PayloadEntryMatchesFile(entry, destinationPath))
                {
                    extractedFiles.Add(relativePath);
                    continue;
                }

                // A mismatch can also mean the previous run's manifest cleanup was
                // blocked by a running game process. Never overwrite a file without
                // manifest ownership; that is the protection against deleting or
                // replacing unrelated data that happens to be beside the wrapper.
                if (!staleOwnedFiles.Contains(relativePath))
                {
                    throw new InvalidOperationException(
                        "A payload file already exists beside the wrapper and differs from this build: " + relativePath + ". " +
                        "Use a clean wrapped-app folder.");
                }

                try
                {
                    ZipFileExtensions.ExtractToFile(entry, destinationPath, overwrite: true);
                    extractedFiles.Add(relativePath);
                    continue;
                }
                catch (IOException ex)
                {
                    // The original exception is kept as the inner exception, and the relative path
                    // is added for the error message box.
                    throw new IOException(
                        "A stale payload file from a previous wrapper run is still locked by Windows and differs from this build: " + relativePath + ". " +
                        "Close the application and any process using that file, then try again.", ex);
                }
                catch (UnauthorizedAccessException ex)
                {
                    throw new UnauthorizedAccessException(
                        "A stale payload file from a previous wrapper run could not be replaced: " + relativePath + ". " +
                        "Close the application and any process using that file, then try again.", ex);
                }
            }

            ZipFileExtensions.ExtractToFile(entry, destinationPath, overwrite: false);
            extractedFiles.Add(relativePath);
        }

        return extractedFiles;
    }

    /// <summary>
    /// Comparison ignores case, matching the case-insensitive path checks elsewhere. A missing or
    /// unreadable manifest yields an empty set, so any differing existing file makes extraction
    /// throw.
    /// </summary>
    private static HashSet<string> ReadManifestOwnedFiles(string manifestPath)
    {
        var files = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        if (!File.Exists(manifestPath))
        {
            return files;
        }

        try
        {
            string[] lines = File.ReadAllLines(manifestPath);
            foreach (string line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                // Lines are trimmed and '/' is converted, matching the form
                // ExtractPayloadWithManifest looks up.
                string normalized = line.Trim().Replace('/', Path.DirectorySeparatorChar);
                files.Add(normalized);
            }
        }
        catch
        {
            // If the manifest cannot be read, leave unknown files untouched and
            // let extraction fail rather than replacing data it does not own.
        }

        return files;
    }

    /// <summary>
    /// Comparing lengths first avoids hashing when sizes differ. Otherwise both contents are hashed
    /// with SHA-256 and compared.
    /// </summary>
    private static bool PayloadEntryMatchesFile(ZipArchiveEntry entry, string existingPath)
    {
        try
        {
            var existing = new FileInfo(existingPath);
            if (!existing.Exists || existing.Length != entry.Length)
            {
                return false;
            }

            byte[] entryHash;
            using (Stream entryStream = entry.Open())
            {
                entryHash = SHA256.HashData(entryStream);
            }

            // ReadWrite and Delete sharing let the file be read even while another process has it
            // open for writing or deletion.
            using var fileStream = new FileStream(existingPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            byte[] fileHash = SHA256.HashData(fileStream);
            return CryptographicOperations.FixedTimeEquals(entryHash, fileHash);
        }
        catch
        {
            // Any read error counts as a mismatch, which sends the caller to the ownership check.
            return false;
        }
    }

    /// <summary>
    /// One relative path per line, with no BOM, replacing any previous manifest. The Hidden
    /// attribute is added on top of the file's existing attributes.
    /// </summary>
    private static void WriteManifest(string manifestPath, List<string> files)
    {
        File.WriteAllLines(manifestPath, files, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        try
        {
            FileAttributes existing = File.GetAttributes(manifestPath);
            File.SetAttributes(manifestPath, existing | FileAttributes.Hidden);
        }
        catch
        {
            // Hiding the manifest is only a convenience. Never fail over it.
        }
    }

    /// <summary>
    /// Deletes each file named in the manifest that lies under root. It then removes emptied parent
    /// folders, deepest first. The manifest itself is deleted only if no entry failed.
    /// </summary>
    private static void CleanupFromManifest(string root, string manifestPath)
    {
        if (!File.Exists(manifestPath))
        {
            return;
        }

        string rootFull = Path.GetFullPath(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);

        string[] lines;
        try
        {
            lines = File.ReadAllLines(manifestPath);
        }
        catch
        {
            return;
        }

        // Lines are ordered from longest to shortest path.
        Array.Sort(lines, (a, b) => b.Length.CompareTo(a.Length));

        var directoriesToConsider = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        bool allEntriesHandled = true;

        foreach (string relativePath in lines)
        {
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                continue;
            }

            string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar);
            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(Path.Combine(root, normalized));
            }
            catch
            {
                allEntriesHandled = false;
                continue;
            }

            // An entry that resolves outside root is never deleted. It marks the pass as
            // incomplete, so the manifest is kept.
            if (!fullPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
            {
                allEntriesHandled = false;
                continue;
            }

            string? dir = Path.GetDirectoryName(fullPath);
            // This collects every ancestor between the file and root, excluding root itself. For
            // a\b\c.dll that is root\a\b and root\a.
            while (!string.IsNullOrWhiteSpace(dir) &&
                   dir.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) &&
                   !dir.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                directoriesToConsider.Add(dir);
                dir = Path.GetDirectoryName(dir);
            }

            try
            {
                if (File.Exists(fullPath))
                {
                    File.Delete(fullPath);
                }
            }
            catch
            {
                // If the game, overlay, or antivirus is still holding a file,
                // keep the manifest so a later cleanup can finish the deletion.
                allEntriesHandled = false;
            }
        }

        var dirs = new List<string>(directoriesToConsider);
        // Longest first, so root\a\b is removed before root\a is tested. A chain of emptied
        // folders can then collapse in one pass.
        dirs.Sort((a, b) => b.Length.CompareTo(a.Length));

        foreach (string dir in dirs)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                // Only empty folders are deleted. A folder still holding unlisted files is left
                // and does not count as a failure.
                if (Directory.GetFileSystemEntries(dir).Length == 0)
                {
                    Directory.Delete(dir, recursive: false);
                }
            }
            catch
            {
                // A running process or antivirus scan can keep a payload directory
                // busy. Preserve the manifest so the next clean exit can finish.
                allEntriesHandled = false;
            }
        }

        if (allEntriesHandled)
        {
            // Retain the manifest only when files or directories remain. Retrying
            // later is safe because cleanup only deletes files named in it.
            TryDelete(manifestPath);
        }
    }

    /// <summary>
    /// The resource name must match the manifest resource name exactly. FileMode.Create truncates
    /// an existing file, and FileShare.None blocks other access while copying.
    /// </summary>
    private static void ExtractResource(string resourceName, string outputPath)
    {
        var assembly = Assembly.GetExecutingAssembly();
        using Stream? resource = assembly.GetManifestResourceStream(resourceName);

        if (resource is null)
        {
            throw new InvalidOperationException("Embedded resource missing: " + resourceName);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);

        using var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
        resource.CopyTo(fileStream);
    }

    /// <summary>
    /// Decodes Base64 and reads the bytes as UTF-8. Input that is not valid Base64 throws
    /// FormatException.
    /// </summary>
    private static string D(string base64)
    {
        byte[] bytes = Convert.FromBase64String(base64);
        return Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// char.IsLetterOrDigit also keeps non-ASCII letters and digits. Every other character becomes
    /// '_', for example "My App 2.0" becomes "My_App_2_0". An empty input gives "Product".
    /// </summary>
    private static string Sanitize(string value)
    {
        var builder = new StringBuilder(value.Length);

        foreach (char c in value)
        {
            if (char.IsLetterOrDigit(c) || c == '-' || c == '_')
            {
                builder.Append(c);
            }
            else
            {
                builder.Append('_');
            }
        }

        return builder.Length == 0 ? "Product" : builder.ToString();
    }

    /// <summary>
    /// True only when every char is 0–127. An empty string counts as ASCII.
    /// </summary>
    private static bool IsAsciiOnly(string value)
    {
        foreach (char c in value)
        {
            if (c > 127)
            {
                return false;
            }
        }
        return true;
    }

    // Calls the Win32 API to resolve an 8.3 short path for an existing directory.
    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern uint GetShortPathNameW(string lpszLongPath, StringBuilder lpszShortPath, uint cchBuffer);

    /// <summary>
    /// An ASCII path is returned as is. Otherwise GetShortPathNameW is called with a 512-char
    /// buffer. If the result is at least the capacity, it is the needed size, and the call is
    /// repeated with a buffer one larger. Failure, an exception or a non-ASCII short name gives
    /// null, which the caller tests with IsNullOrWhiteSpace.
    /// </summary>
    private static string TryGetAsciiShortPath(string path)
    {
        try
        {
            if (IsAsciiOnly(path))
            {
                return path;
            }

            var buf = new StringBuilder(512);
            uint result = GetShortPathNameW(path, buf, (uint)buf.Capacity);
            if (result == 0)
            {
                return null!;
            }

            if (result >= (uint)buf.Capacity)
            {
                buf = new StringBuilder((int)result + 1);
                result = GetShortPathNameW(path, buf, (uint)buf.Capacity);
                if (result == 0)
                {
                    return null!;
                }
            }

            string shortPath = buf.ToString();
            return IsAsciiOnly(shortPath) ? shortPath : null!;
        }
        catch
        {
            return null!;
        }
    }

    /// <summary>
    /// A missing file is skipped and any delete error is swallowed, so cleanup can run repeatedly.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Up to 10 attempts with a 150 ms sleep after each failure, so at most about 1.5 s of waiting.
    /// After that the folder is left without an error.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        for (int attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    Directory.Delete(path, recursive: true);
                }
            }
            catch
            {
                Thread.Sleep(150);
                continue;
            }

            break;
        }
    }
}
