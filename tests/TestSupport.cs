/*
 * Shared harness: points XDG_DATA_HOME at a fresh temp directory, both for this process and for
 * child processes, and hosts one long-lived STA thread that runs queued UI work in order. It also
 * selects camera feeds, polls service snapshots, enrolls a face once per reset, and launches the
 * program under mono. The assembly attribute runs tests one at a time, since they share
 * environment variables, the data directory and the cached enrollment task.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Normetix.FaceWake.Tests;

// Each run keeps its settings, profile and registry value apart from the user's, and points the camera at a feed.
internal static class TestSupport
{
    internal static readonly string Output = AppContext.BaseDirectory;
    internal static readonly string ExePath = Path.Combine(Output, "NormetixFaceWake.exe");
    /// <summary>
    /// A new Guid per test run keeps each run's data away from earlier runs.
    /// </summary>
    internal static readonly string DataHome = Path.Combine(Path.GetTempPath(), "Normetix.FaceWake.Tests." + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Holds the single shared enrollment; ResetData clears it because the profile it produced is
    /// deleted along with the data directory.
    /// </summary>
    private static Task? _enrolled;

    /// <summary>
    /// Never completed, so the UI thread keeps consuming it until the process ends; the thread is a
    /// background thread, so it does not keep the process alive.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = [];

    static TestSupport()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // As in Program, Windows Forms starts on the thread that runs it, before OpenCV loads: under Mono
        // its quit message goes to that thread, and GTK+ 2 (Mono's colours) cannot start after OpenCV's GTK+ 3.
        using var started = new ManualResetEventSlim();
        var ui = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            started.Set();
            foreach (var work in UiWork.GetConsumingEnumerable())
            {
                work();
            }
        })
        { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Blocks until Initialize has run, so nothing the caller does next, such as loading
        // OpenCV, comes before Windows Forms starts.
        started.Wait();
    }

    /// <summary>
    /// Only queues the work; actions run one after another on the UI thread, and the caller does
    /// not wait for them.
    /// </summary>
    internal static void RunOnUiThread(Action work) => UiWork.Add(work);

    internal static void UseFeed(string? feed)
    {
        // A null feed removes the variable; otherwise the feed file is resolved under the output's
        // feeds folder.
        Environment.SetEnvironmentVariable(RecognitionService.CameraFeedVariable, feed is null ? null : Path.Combine(Output, "feeds", feed));
    }

    internal static void ResetData()
    {
        if (Directory.Exists(AppPaths.DataDirectory))
        {
            Directory.Delete(AppPaths.DataDirectory, recursive: true);
        }
        _enrolled = null;
    }

    /// <summary>
    /// Checks the snapshot every 50 ms and throws with the last snapshot once the deadline (20
    /// seconds by default) passes.
    /// </summary>
    internal static async Task<RecognitionSnapshot> WaitForAsync(RecognitionService service, Func<RecognitionSnapshot, bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            var snapshot = service.Snapshot;
            if (condition(snapshot))
            {
                return snapshot;
            }
            await Task.Delay(50);
        }
        throw new TimeoutException("Last snapshot: " + service.Snapshot);
    }

    // Enrolls the face feed through the service once; later callers reuse the saved profile.
    internal static Task EnsureEnrolledAsync() => _enrolled ??= EnrollAsync(progress: null);

    /// <summary>
    /// Waits up to 40 seconds for a saved profile and a return to Scanning; disposing the service
    /// afterward closes the camera before the next case.
    /// </summary>
    internal static async Task EnrollAsync(List<int>? progress)
    {
        UseFeed("face.avi");
        await using var service = new RecognitionService(new AppSettings());
        service.EnrollmentProgressChanged += (_, count) => progress?.Add(count);
        await WaitForAsync(service, snapshot => snapshot.CameraActive);
        service.StartEnrollment();
        await WaitForAsync(service, snapshot => snapshot.ProfileEnrolled && snapshot.State == RecognitionState.Scanning, 40);
    }

    internal static (int ExitCode, string Output) RunProgram(string exePath, string arguments, string? feed)
    {
        var start = new ProcessStartInfo("mono", $"\"{exePath}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardError = true
        };
        start.EnvironmentVariables["XDG_DATA_HOME"] = DataHome;
        // No feed is sent as an empty value rather than leaving the child to inherit this
        // process's feed.
        start.EnvironmentVariables[RecognitionService.CameraFeedVariable] = feed is null ? "" : Path.Combine(Output, "feeds", feed);
        using var process = Process.Start(start)!;
        // Standard error is read asynchronously before waiting, so a full pipe cannot stall the
        // child.
        var errors = process.StandardError.ReadToEndAsync();
        // The child gets two minutes to exit before the test fails.
        Assert.True(process.WaitForExit(120_000), "The program did not exit.");
        return (process.ExitCode, errors.Result);
    }
}
