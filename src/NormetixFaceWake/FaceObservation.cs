using OpenCvSharp;

namespace Normetix.FaceWake;

internal enum FaceObservationKind
{
    NoFace,
    MultipleFaces,
    TooSmall,
    TooDark,
    TooBright,
    TooBlurry,
    Accepted
}

internal sealed class FaceObservation : IDisposable
{
    internal FaceObservation(FaceObservationKind kind, Mat? normalizedFace = null)
    {
        Kind = kind;
        NormalizedFace = normalizedFace;
    }

    internal FaceObservationKind Kind { get; }
    internal Mat? NormalizedFace { get; }

    /// <summary>
    /// The observation owns the face matrix. Dispose wipes and releases it, so callers must copy
    /// any pixels they keep.
    /// </summary>
    public void Dispose()
    {
        PrivacyMemory.ClearAndDispose(NormalizedFace);
    }
}
