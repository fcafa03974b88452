/*
 * Picks a run mode from command-line switches: a self-test that writes PASS or FAIL to a temp
 * file, a shutdown request sent to a running instance, a diagnostics run that writes a JSON
 * report, or the normal Windows Forms message loop. Named objects scoped to the current user
 * coordinate launches. A mutex marks the single owning instance, and two auto-reset events let
 * later launches ask that owner to show itself or shut down. Exit codes report each outcome to the
 * caller.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace Normetix.FaceWake;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // The self-test runs before any mutex is taken, so it works while another instance is
        // running. It ends the process with code 0 or 2 and never falls through to normal startup.
        if (args.Any(argument => string.Equals(argument, "--internal-codec-test", StringComparison.OrdinalIgnoreCase)))
        {
            string resultPath = Path.Combine(Path.GetTempPath(), "Normetix.FaceWake.internal-self-test.txt");
            try
            {
                ModelValidationResult model = ModelIntegrity.ValidateAsync().GetAwaiter().GetResult();
                if (!model.IsReady)
                {
                    throw new InvalidDataException("Pinned Haar cascade validation failed.");
                }

                using FaceEngine engine = new FaceEngine(AppPaths.CascadePath);
                FaceEngine.RunCodecSelfTest();
                RuntimeSelfTests.RunAsync().GetAwaiter().GetResult();

                // Random bytes go through a DPAPI current-user protect and unprotect round trip,
                // checked with a fixed-time compare. All three buffers are zeroed in finally,
                // whether or not they matched.
                byte[] plaintext = RandomNumberGenerator.GetBytes(32);
                byte[]? protectedPayload = null;
                byte[]? unprotected = null;
                try
                {
                    protectedPayload = DpapiProtector.ProtectCurrentUser(plaintext);
                    unprotected = DpapiProtector.UnprotectCurrentUser(protectedPayload);
                    if (!CryptographicOperations.FixedTimeEquals(plaintext, unprotected))
                    {
                        throw new CryptographicException("DPAPI round trip differed.");
                    }
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(plaintext);
                    if (protectedPayload is not null) CryptographicOperations.ZeroMemory(protectedPayload);
                    if (unprotected is not null) CryptographicOperations.ZeroMemory(unprotected);
                }

                File.WriteAllText(resultPath, "PASS\r\nCascade=PASS\r\nLBPH=PASS\r\nDPAPI-CurrentUser=PASS\r\nRuntime-regressions=PASS\r\n");
                Environment.Exit(0);
            }
            catch (Exception exception)
            {
                try
                {
                    // Only the exception type name is written, plus the native error code for a
                    // Win32Exception; the field stays empty for other exceptions.
                    File.WriteAllText(resultPath, $"FAIL\r\nErrorType={exception.GetType().Name}\r\nNativeErrorCode={(exception as System.ComponentModel.Win32Exception)?.NativeErrorCode}\r\n");
                }
                catch
                {
                    // No additional diagnostic channel is available in a nonblocking acceptance run.
                }

                Environment.Exit(2);
            }
        }

        ApplicationConfiguration.Initialize();

        // Names are scoped per user: the Windows SID when Mono.Runtime is not present and a SID is
        // available, otherwise the user name. The Local\ prefix limits them to the current
        // session.
        string userScope = (Type.GetType("Mono.Runtime") is null ? WindowsIdentity.GetCurrent().User?.Value : null) ?? Environment.UserName;
        string mutexName = @"Local\PRINOVIO.NormetixFaceWake." + userScope;
        string showName = @"Local\PRINOVIO.NormetixFaceWake.Show." + userScope;
        string shutdownName = @"Local\PRINOVIO.NormetixFaceWake.Shutdown." + userScope;

        // Shutdown is handled before the mutex is created, so this process never becomes the owner
        // itself.
        if (args.Contains("--shutdown", StringComparer.OrdinalIgnoreCase))
        {
            Environment.ExitCode = RequestShutdown(mutexName, shutdownName);
            return;
        }

        using Mutex instanceLock = new(initiallyOwned: true, mutexName, out bool ownsInstance);
        // A second launch never starts another loop. With --diagnostics it exits with 3; otherwise
        // it signals the owner's show event and exits quietly, even when that event cannot be
        // opened.
        if (!ownsInstance)
        {
            if (args.Contains("--diagnostics", StringComparer.OrdinalIgnoreCase))
            {
                Environment.ExitCode = 3;
                return;
            }

            try
            {
                using EventWaitHandle showRequest = EventWaitHandle.OpenExisting(showName);
                showRequest.Set();
                return;
            }
            catch
            {
                return;
            }
        }

        try
        {
            int diagnosticsIndex = Array.FindIndex(args, argument => string.Equals(argument, "--diagnostics", StringComparison.OrdinalIgnoreCase));
            if (diagnosticsIndex >= 0)
            {
                // --diagnostics needs a following output path; without one the exit code is 2.
                if (diagnosticsIndex + 1 >= args.Length)
                {
                    Environment.ExitCode = 2;
                    return;
                }

                Environment.ExitCode = RunDiagnosticsAsync(args[diagnosticsIndex + 1]).GetAwaiter().GetResult();
                return;
            }

            using EventWaitHandle showRequestHandle = new(false, EventResetMode.AutoReset, showName);
            using EventWaitHandle shutdownRequestHandle = new(false, EventResetMode.AutoReset, shutdownName);
            // The context's third argument is true unless --background is present.
            bool silentStart = args.Contains("--background", StringComparer.OrdinalIgnoreCase);
            using FaceWakeApplicationContext context = new(showRequestHandle, shutdownRequestHandle, !silentStart);
            Application.Run(context);
        }
        finally
        {
            // Releasing here is what lets a waiting RequestShutdown acquire the mutex and conclude
            // that this instance has finished.
            instanceLock.ReleaseMutex();
        }
    }

    /// <summary>
    /// Returns 0 when no instance exists or it exits within 15 seconds, 3 when the mutex exists but
    /// the shutdown event does not, and 4 on timeout.
    /// </summary>
    private static int RequestShutdown(string mutexName, string shutdownEventName)
    {
        if (!Mutex.TryOpenExisting(mutexName, out Mutex? instanceLock))
        {
            return 0;
        }

        using (instanceLock)
        {
            if (!EventWaitHandle.TryOpenExisting(shutdownEventName, out EventWaitHandle? shutdownRequest))
            {
                return 3;
            }

            using (shutdownRequest)
            {
                shutdownRequest.Set();
            }

            try
            {
                // Acquiring the mutex shows the owner has released it. An abandoned mutex counts
                // as acquired too, so that case also falls through to the release.
                if (!instanceLock.WaitOne(TimeSpan.FromSeconds(15)))
                {
                    return 4;
                }
            }
            catch (AbandonedMutexException)
            {
                // The exiting owner disappeared before releasing normally.
            }

            instanceLock.ReleaseMutex();
            return 0;
        }
    }

    /// <summary>
    /// Returns 0 only when the report has no failures and the file was written; any exception
    /// yields 2.
    /// </summary>
    private static async Task<int> RunDiagnosticsAsync(string outputPath)
    {
        try
        {
            await using RecognitionService service = new(AppSettingsStore.Load());
            using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(30));
            DiagnosticReport report = await service.RunDiagnosticsAsync(timeout.Token);
            // Report items become plain level, name and detail strings, so the JSON holds no
            // internal types. The version keeps three components, for example 1.2.3.
            var transfer = new
            {
                Application = "Normetix Face Wake",
                Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
                Ready = !report.HasFailures,
                Items = report.Items.Select(item => new
                {
                    Level = item.Level.ToString(),
                    item.Name,
                    item.Detail
                })
            };

            // A relative path resolves against the current working directory.
            string fullPath = Path.GetFullPath(outputPath);
            string json = JsonSerializer.Serialize(transfer, new JsonSerializerOptions { WriteIndented = true });
            await File.WriteAllTextAsync(fullPath, json);
            return report.HasFailures ? 2 : 0;
        }
        catch
        {
            return 2;
        }
    }
}
