namespace Normetix.FaceWake;

internal sealed record RecognitionSnapshot(RecognitionState State, string Message, bool ProfileEnrolled, bool IsPaused, bool CameraActive);

internal sealed record CameraPreviewFrame(byte[] BitmapBytes, DateTimeOffset CapturedAt);
