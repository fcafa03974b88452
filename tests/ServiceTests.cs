/*
 * Drives RecognitionService in-process against recorded video feeds chosen through an environment
 * variable. Each case polls the service's Snapshot through TestSupport.WaitForAsync until a state
 * appears, failing after 20 seconds by default. Enrollment cases depend on the profile file under
 * the test data home, and EnsureEnrolledAsync shares one enrollment across cases until ResetData
 * clears it.
 */
namespace Normetix.FaceWake.Tests;

public sealed class ServiceTests
{
    [Fact]
    public async Task EnrollmentSavesProfileAndScans()
    {
        // With the data directory gone there is no profile, so progress must run from 0 through
        // 12; Range(0, 13) yields exactly those thirteen values.
        TestSupport.ResetData();
        var progress = new List<int>();
        await TestSupport.EnrollAsync(progress);
        Assert.Equal(Enumerable.Range(0, 13), progress);
        Assert.True(File.Exists(AppPaths.ProfilePath));
    }

    [Fact]
    public async Task CancelingEnrollmentKeepsOldProfile()
    {
        await TestSupport.EnsureEnrolledAsync();
        // Kept so the profile can be compared byte for byte after the cancel.
        var saved = File.ReadAllBytes(AppPaths.ProfilePath);
        TestSupport.UseFeed("face.avi");
        await using var service = new RecognitionService(new AppSettings());
        var progress = 0;
        service.EnrollmentProgressChanged += (_, count) => progress = count;
        await TestSupport.WaitForAsync(service, snapshot => snapshot.CameraActive);
        service.StartEnrollment();
        // Waiting for at least two samples puts the cancel in the middle of enrollment rather than
        // before it starts.
        await TestSupport.WaitForAsync(service, _ => progress >= 2);
        service.CancelEnrollment();
        var snapshot = await TestSupport.WaitForAsync(service, snapshot => snapshot.State is RecognitionState.Scanning or RecognitionState.Cooldown);
        // The earlier profile must still count as enrolled after the cancel.
        Assert.True(snapshot.ProfileEnrolled);
        // Three more seconds give a late save time to reach the file before the bytes are
        // compared.
        await Task.Delay(3000);
        Assert.Equal(saved, File.ReadAllBytes(AppPaths.ProfilePath));
    }

    [Fact]
    public async Task EnrolledFaceWakesThenCoolsDownAndOtherFaceDoesNot()
    {
        await TestSupport.EnsureEnrolledAsync();
        TestSupport.UseFeed("face.avi");
        await using (var service = new RecognitionService(new AppSettings()))
        {
            // The enrolled face must cause a wake, seen as Cooldown, and the service must then
            // return to Scanning.
            await TestSupport.WaitForAsync(service, snapshot => snapshot.State == RecognitionState.Cooldown);
            await TestSupport.WaitForAsync(service, snapshot => snapshot.State == RecognitionState.Scanning);
        }

        TestSupport.UseFeed("other.avi");
        await using (var service = new RecognitionService(new AppSettings()))
        {
            var states = new List<RecognitionState>();
            service.SnapshotChanged += (_, snapshot) => states.Add(snapshot.State);
            await TestSupport.WaitForAsync(service, snapshot => snapshot.CameraActive);
            // Four seconds of the other face: every snapshot state is recorded, and none may be
            // Cooldown.
            await Task.Delay(4000);
            Assert.Contains(RecognitionState.Scanning, states);
            Assert.DoesNotContain(RecognitionState.Cooldown, states);
        }
    }

    [Fact]
    public async Task MissingCameraIsReportedAndRetried()
    {
        TestSupport.UseFeed(null);
        // No feed variable and camera index 15 make the first open fail.
        await using var service = new RecognitionService(new AppSettings { CameraIndex = 15 });
        var attempts = 0;
        // Counts snapshots raised in the CameraUnavailable state; the assertion expects one, so
        // failed retries must not raise it again.
        service.SnapshotChanged += (_, snapshot) => attempts += snapshot.State == RecognitionState.CameraUnavailable ? 1 : 0;
        await TestSupport.WaitForAsync(service, snapshot => snapshot.State == RecognitionState.CameraUnavailable && !snapshot.CameraActive);
        // Setting the feed lets a later retry open the camera without restarting the service.
        TestSupport.UseFeed("face.avi");
        await TestSupport.WaitForAsync(service, snapshot => snapshot.CameraActive);
        Assert.Equal(1, attempts);
    }

    [Fact]
    public async Task PauseAndSuspendReleaseAndReopenCamera()
    {
        TestSupport.UseFeed("face.avi");
        await using var service = new RecognitionService(new AppSettings());
        await TestSupport.WaitForAsync(service, snapshot => snapshot.CameraActive);
        service.SetPaused(true);
        await TestSupport.WaitForAsync(service, snapshot => snapshot is { State: RecognitionState.Paused, IsPaused: true, CameraActive: false });
        service.SetSuspended(true);
        await TestSupport.WaitForAsync(service, snapshot => snapshot.State == RecognitionState.Suspended);
        // Both pause and suspend are cleared before the camera is expected back, so neither flag
        // alone may keep it closed.
        service.SetPaused(false);
        service.SetSuspended(false);
        await TestSupport.WaitForAsync(service, snapshot => snapshot is { IsPaused: false, CameraActive: true });
    }

    [Fact]
    public async Task CameraChoiceIsSavedAndReopened()
    {
        TestSupport.ResetData();
        TestSupport.UseFeed("face.avi");
        await using var service = new RecognitionService(new AppSettings());
        await TestSupport.WaitForAsync(service, snapshot => snapshot.CameraActive);
        var framesBefore = 0;
        // The handler is attached after the camera is active, so the count covers only frames
        // raised from this point on.
        service.PreviewFrameAvailable += (_, _) => framesBefore++;
        await service.SetCameraIndexAsync(3);
        // Load runs right after the await, so the new index must already be saved when
        // SetCameraIndexAsync completes.
        Assert.Equal(3, AppSettingsStore.Load().CameraIndex);
        await TestSupport.WaitForAsync(service, snapshot => snapshot.CameraActive && framesBefore > 2);
    }
}
