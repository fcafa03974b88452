/*
 * Shared state types: the recognizer's possible states, an immutable status snapshot pairing a
 * state with a message and flags, and a timestamped camera preview frame of bitmap bytes.
 */
namespace Normetix.FaceWake;

internal enum RecognitionState
{
    Starting,
    Scanning,
    QualityRejected,
    Cooldown,
    Paused,
    Suspended,
    CameraUnavailable,
    ModelsUnavailable,
    ProfileMissing,
    Enrolling,
    Error
}

internal sealed record RecognitionSnapshot(RecognitionState State, string Message, bool ProfileEnrolled, bool IsPaused, bool CameraActive);

internal sealed record CameraPreviewFrame(byte[] BitmapBytes, DateTimeOffset CapturedAt);
