/*
 * Turns a fixed 640x480 BGR camera frame into at most one normalized face. It detects faces with a
 * Haar cascade, rejects frames by face count, size, brightness and sharpness, and returns a
 * 160x160 histogram-equalized grayscale crop. Those crops train an LBPH recognizer, with label 1
 * on every sample, which is serialized to an in-memory YAML string. LoadProfile and
 * ValidateSerializedProfile read that string back only after checking its histogram and label
 * structure. IsMatch compares new crops with the loaded profile, and static helpers check
 * enrollment consistency and run a round-trip self-test.
 */
using System.Security.Cryptography;
using System.Text;
using OpenCvSharp;
using OpenCvSharp.Face;
using Point = OpenCvSharp.Point;
using Size = OpenCvSharp.Size;

namespace Normetix.FaceWake;

internal sealed class FaceEngine : IDisposable
{
    internal const int FrameWidth = 640;
    internal const int FrameHeight = 480;
    internal const int NormalizedFaceSize = 160;
    /// <summary>
    /// TrainAndSerialize and ReadSerialized both require exactly this many samples, so a stored
    /// profile always holds twelve histograms.
    /// </summary>
    internal const int EnrollmentSampleCount = 12;
    /// <summary>
    /// This is stricter than the 60-pixel detector minimum. A face 60 to 139 pixels wide is still
    /// found, but it is reported as TooSmall rather than NoFace.
    /// </summary>
    internal const int MinimumFaceWidth = 140;
    /// <summary>
    /// LBPH distances fall as faces get closer. Recognition accepts at most 50, while enrollment
    /// tolerates up to 80 between a new sample and the samples already taken.
    /// </summary>
    internal const double RecognitionDistanceThreshold = 50.0;
    internal const double EnrollmentDistanceThreshold = 80.0;

    private const int MinimumDetectedFaceWidth = 60;
    private const double MinimumBrightness = 45.0;
    private const double MaximumBrightness = 225.0;
    private const double MinimumLaplacianDeviation = 32.0;

    private readonly CascadeClassifier _detector;
    /// <summary>
    /// Stays null until LoadProfile succeeds. It is replaced only after a new profile passes
    /// validation, and ClearProfile sets it back to null.
    /// </summary>
    private LBPHFaceRecognizer? _recognizer;
    private bool _disposed;

    internal FaceEngine(string cascadePath)
    {
        _detector = new CascadeClassifier(cascadePath);
        // Empty() means the cascade did not load. The detector is disposed before throwing because
        // the constructor will not complete.
        if (_detector.Empty())
        {
            _detector.Dispose();
            throw new InvalidDataException("The pinned Haar cascade could not be loaded.");
        }
    }

    internal bool HasProfile => _recognizer is not null;

    internal FaceObservation Observe(Mat fixedSizeBgrFrame)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only the exact frame shape this class expects is accepted; the caller must resize first.
        if (fixedSizeBgrFrame.Empty()
            || fixedSizeBgrFrame.Width != FrameWidth
            || fixedSizeBgrFrame.Height != FrameHeight
            || fixedSizeBgrFrame.Type() != MatType.CV_8UC3)
        {
            throw new ArgumentException("A 640 x 480 CV_8UC3 frame is required.", nameof(fixedSizeBgrFrame));
        }

        using var gray = new Mat();
        Cv2.CvtColor(fixedSizeBgrFrame, gray, ColorConversionCodes.BGR2GRAY);
        using var equalized = new Mat();
        Cv2.EqualizeHist(gray, equalized);

        // Uses a scale step of 1.1 and six neighbours on the equalized image. Zero detections give
        // NoFace and two or more give MultipleFaces whatever their sizes; only a single detection
        // goes on.
        var detections = _detector.DetectMultiScale(
            equalized,
            1.1,
            6,
            HaarDetectionTypes.ScaleImage,
            new Size(MinimumDetectedFaceWidth, MinimumDetectedFaceWidth),
            null);
        if (detections.Length == 0)
        {
            return new FaceObservation(FaceObservationKind.NoFace, null);
        }
        if (detections.Length != 1)
        {
            return new FaceObservation(FaceObservationKind.MultipleFaces, null);
        }

        var face = detections[0];
        if (face.Width < MinimumFaceWidth || face.Height < MinimumFaceWidth)
        {
            return new FaceObservation(FaceObservationKind.TooSmall, null);
        }
        // Clipping to the frame bounds the region of interest. For example, a 150-wide rectangle
        // starting at x = 520 clips to 120 wide and is rejected as TooSmall.
        var boundedFace = face.Intersect(new Rect(0, 0, gray.Width, gray.Height));
        if (boundedFace.Width < MinimumFaceWidth || boundedFace.Height < MinimumFaceWidth)
        {
            return new FaceObservation(FaceObservationKind.TooSmall, null);
        }

        using var faceRegion = new Mat(gray, boundedFace);
        // Brightness is measured on the gray crop before equalization, so it reflects the raw
        // lighting. The mean must lie between 45 and 225.
        var brightness = Cv2.Mean(faceRegion).Val0;
        if (brightness < MinimumBrightness)
        {
            return new FaceObservation(FaceObservationKind.TooDark, null);
        }
        if (brightness > MaximumBrightness)
        {
            return new FaceObservation(FaceObservationKind.TooBright, null);
        }

        using var laplacian = new Mat();
        // The 64-bit float output keeps negative Laplacian responses. A standard deviation under
        // 32 means too little edge detail, and the result is TooBlurry.
        Cv2.Laplacian(faceRegion, laplacian, MatType.CV_64FC1);
        Cv2.MeanStdDev(laplacian, out _, out var standardDeviation);
        if (standardDeviation.Val0 < MinimumLaplacianDeviation)
        {
            return new FaceObservation(FaceObservationKind.TooBlurry, null);
        }

        using var resized = new Mat();
        Cv2.Resize(
            faceRegion,
            resized,
            new Size(NormalizedFaceSize, NormalizedFaceSize),
            0,
            0,
            InterpolationFlags.Area);
        // This Mat is not disposed here, because ownership passes to the caller through the
        // Accepted observation.
        var normalized = new Mat();
        Cv2.EqualizeHist(resized, normalized);
        return new FaceObservation(FaceObservationKind.Accepted, normalized);
    }

    internal bool IsMatch(Mat normalizedFace)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_recognizer is null)
        {
            return false;
        }
        ValidateNormalizedFace(normalizedFace);
        _recognizer.Predict(normalizedFace, out var label, out var distance);
        // Label 1 is the only trained label, so any other label, or a distance above 50, is a
        // non-match.
        return label == 1
            && double.IsFinite(distance)
            && distance <= RecognitionDistanceThreshold;
    }

    internal static bool IsEnrollmentSampleConsistent(
        Mat candidate,
        IReadOnlyList<Mat> acceptedSamples)
    {
        ValidateNormalizedFace(candidate);
        if (acceptedSamples.Count == 0)
        {
            // The first sample has nothing to compare against and is always accepted.
            return true;
        }

        // With an unbounded threshold, Predict always reports the distance to the nearest sample,
        // and the limit of 80 is applied below. Each call trains a fresh recognizer on all
        // accepted samples.
        var candidateRecognizer = CreateRecognizer(double.MaxValue);
        try
        {
            candidateRecognizer.Train(acceptedSamples, Enumerable.Repeat(1, acceptedSamples.Count));
            candidateRecognizer.Predict(candidate, out var label, out var distance);
            return label == 1
                && double.IsFinite(distance)
                && distance <= EnrollmentDistanceThreshold;
        }
        finally
        {
            SecureDisposeRecognizer(candidateRecognizer);
        }
    }

    internal static string TrainAndSerialize(IReadOnlyList<Mat> samples)
    {
        if (samples.Count != EnrollmentSampleCount)
        {
            throw new ArgumentException("Exactly twelve enrollment samples are required.", nameof(samples));
        }
        foreach (var sample in samples)
        {
            ValidateNormalizedFace(sample);
        }

        // The threshold of 50 is written into the serialized model along with the histograms.
        var recognizer = CreateRecognizer(RecognitionDistanceThreshold);
        try
        {
            recognizer.Train(samples, Enumerable.Repeat(1, samples.Count));
            return Serialize(recognizer);
        }
        finally
        {
            SecureDisposeRecognizer(recognizer);
        }
    }

    internal void LoadProfile(ReadOnlySpan<byte> serializedModelUtf8)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var serializedModel = Encoding.UTF8.GetString(serializedModelUtf8);
        LBPHFaceRecognizer? transientRecognizer = null;
        try
        {
            transientRecognizer = CreateRecognizer(RecognitionDistanceThreshold);
            ReadSerialized(transientRecognizer, serializedModel);
            ValidateLoadedRecognizer(transientRecognizer);
            // The threshold is set after reading, so the loaded recognizer uses 50 whatever
            // threshold the payload carried.
            transientRecognizer.SetThreshold(RecognitionDistanceThreshold);

            // The new recognizer is installed before the old one is disposed. transientRecognizer
            // is then set to null, so the finally block disposes only a recognizer that failed. If
            // reading or validation throws, the existing profile stays in place.
            var previousRecognizer = _recognizer;
            _recognizer = transientRecognizer;
            transientRecognizer = null;
            SecureDisposeRecognizer(previousRecognizer);
        }
        finally
        {
            SecureDisposeRecognizer(transientRecognizer);
            serializedModel = string.Empty;
        }
    }

    /// <summary>
    /// Runs the same parsing and validation as LoadProfile on a throwaway recognizer and leaves the
    /// current profile untouched. Any problem surfaces as an exception.
    /// </summary>
    internal static void ValidateSerializedProfile(ReadOnlySpan<byte> serializedModelUtf8)
    {
        var serializedModel = Encoding.UTF8.GetString(serializedModelUtf8);
        try
        {
            var recognizer = CreateRecognizer(RecognitionDistanceThreshold);
            try
            {
                ReadSerialized(recognizer, serializedModel);
                ValidateLoadedRecognizer(recognizer);
            }
            finally
            {
                SecureDisposeRecognizer(recognizer);
            }
        }
        finally
        {
            serializedModel = string.Empty;
        }
    }

    /// <summary>
    /// Also works when no profile is loaded, because the dispose helper returns early on null.
    /// </summary>
    internal void ClearProfile()
    {
        SecureDisposeRecognizer(_recognizer);
        _recognizer = null;
    }

    internal static void RunCodecSelfTest()
    {
        var samples = new List<Mat>(EnrollmentSampleCount);
        var serialized = string.Empty;
        byte[]? serializedBytes = null;
        try
        {
            // Each sample varies in rectangle position, fill intensity and mouth slope. For
            // example, i = 11 gives a rectangle at x 29, fill 135 and a line ending at y 109 (112
            // − 11/3 with integer division).
            for (var i = 0; i < EnrollmentSampleCount; i++)
            {
                var synthetic = Mat.Zeros(NormalizedFaceSize, NormalizedFaceSize, MatType.CV_8UC1).ToMat();
                Cv2.Rectangle(
                    synthetic,
                    new Rect(18 + i, 22, 112, 116),
                    new Scalar(80 + (i * 5)),
                    -1);
                Cv2.Circle(synthetic, new Point(55, 65), 8, Scalar.White, -1);
                Cv2.Circle(synthetic, new Point(105, 65), 8, Scalar.White, -1);
                Cv2.Line(
                    synthetic,
                    new Point(55, 112),
                    new Point(105, 112 - (i / 3)),
                    Scalar.Black,
                    4);
                samples.Add(synthetic);
            }

            // The test passes only if training, serialization and the full validation round trip
            // all finish without throwing.
            serialized = TrainAndSerialize(samples);
            serializedBytes = Encoding.UTF8.GetBytes(serialized);
            ValidateSerializedProfile(serializedBytes);
        }
        finally
        {
            // Cleanup runs on success and on failure: the UTF-8 bytes are zeroed and each
            // synthetic Mat goes through PrivacyMemory.ClearAndDispose.
            if (serializedBytes is not null)
            {
                CryptographicOperations.ZeroMemory(serializedBytes);
            }
            serialized = string.Empty;
            foreach (var sample in samples)
            {
                PrivacyMemory.ClearAndDispose(sample);
            }
        }
    }

    private static LBPHFaceRecognizer CreateRecognizer(double threshold)
    {
        // ValidateLoadedRecognizer demands these same four parameters. With 8 neighbours each cell
        // histogram has 256 bins, so an 8×8 grid gives 64 × 256 = 16384 values, the width
        // ReadSerialized expects.
        return LBPHFaceRecognizer.Create(
            radius: 1,
            neighbors: 8,
            gridX: 8,
            gridY: 8,
            threshold: threshold);
    }

    private static string Serialize(LBPHFaceRecognizer recognizer)
    {
        // In Memory mode the ".yml" name only selects the format. Nothing is written to disk, and
        // ReleaseAndGetString returns the YAML text.
        using var storage = new FileStorage(
            ".yml",
            FileStorage.Modes.Write | FileStorage.Modes.Memory | FileStorage.Modes.FormatYaml,
            Encoding.UTF8.WebName);
        if (!storage.IsOpened())
        {
            throw new InvalidDataException("In-memory LBPH serialization could not be opened.");
        }
        recognizer.Write(storage);
        return storage.ReleaseAndGetString();
    }

    private static void ReadSerialized(LBPHFaceRecognizer recognizer, string serializedModel)
    {
        // Every field is checked before recognizer.Read is allowed to parse the payload. There
        // must be twelve histograms, each a single CV_32FC1 row of 16384 finite values in [0, 1].
        // A missing node, a wrong count or an odd shape throws InvalidDataException.
        using var storage = new FileStorage(
            serializedModel,
            FileStorage.Modes.Read | FileStorage.Modes.Memory,
            Encoding.UTF8.WebName);
        if (!storage.IsOpened())
        {
            throw new InvalidDataException("Encrypted LBPH payload is not valid in-memory YAML.");
        }
        using var root = storage.Root(0)
            ?? throw new InvalidDataException("Encrypted LBPH payload has no root node.");
        if (root.Empty)
        {
            throw new InvalidDataException("Encrypted LBPH payload has no root node.");
        }
        using var histograms = root["histograms"];
        if (histograms is null || !histograms.IsSeq || histograms.Size != EnrollmentSampleCount)
        {
            throw new InvalidDataException("The encrypted LBPH profile has an unexpected histogram count.");
        }
        for (var i = 0; i < EnrollmentSampleCount; i++)
        {
            using var node = histograms[i];
            using var histogram = node?.ReadMat()
                ?? throw new InvalidDataException("The encrypted LBPH profile is missing a histogram.");
            if (histogram.Type() != MatType.CV_32FC1 || histogram.Rows != 1 || histogram.Cols != 16384)
            {
                throw new InvalidDataException("The encrypted LBPH profile has an unexpected histogram shape.");
            }
            for (var x = 0; x < histogram.Cols; x++)
            {
                var value = histogram.At<float>(0, x);
                if (!float.IsFinite(value) || value is < 0f or > 1f)
                {
                    throw new InvalidDataException("The encrypted LBPH profile contains an invalid histogram value.");
                }
            }
        }
        recognizer.Read(root);
    }

    private static void ValidateLoadedRecognizer(LBPHFaceRecognizer recognizer)
    {
        using var labels = recognizer.GetLabels();
        // The labels must be a 32-bit integer matrix with twelve entries, all equal to 1, matching
        // how TrainAndSerialize labels its samples.
        if (labels.Empty() || labels.Total() != EnrollmentSampleCount || labels.Type() != MatType.CV_32SC1)
        {
            throw new InvalidDataException("The encrypted LBPH profile has an unexpected label structure.");
        }
        for (var i = 0; i < labels.Total(); i++)
        {
            if (labels.At<int>(i) != 1)
            {
                throw new InvalidDataException("The encrypted LBPH profile contains an unexpected label.");
            }
        }
        if (recognizer.GetRadius() != 1
            || recognizer.GetNeighbors() != 8
            || recognizer.GetGridX() != 8
            || recognizer.GetGridY() != 8)
        {
            throw new InvalidDataException("The encrypted LBPH profile parameters are unexpected.");
        }

        // A prediction on a blank 160×160 image must complete without throwing, so a model that
        // parses but cannot run is rejected when it loads.
        using var probe = Mat.Zeros(NormalizedFaceSize, NormalizedFaceSize, MatType.CV_8UC1).ToMat();
        recognizer.Predict(probe, out _, out _);
    }

    private static void SecureDisposeRecognizer(LBPHFaceRecognizer? recognizer)
    {
        if (recognizer is null)
        {
            return;
        }
        // The Mat returned by GetLabels is overwritten with zeros. Any failure in that step is
        // ignored so that Dispose in the finally block always runs.
        try
        {
            using var labels = recognizer.GetLabels();
            if (!labels.Empty())
            {
                labels.SetTo(Scalar.All(0));
            }
        }
        catch
        {
        }
        finally
        {
            recognizer.Dispose();
        }
    }

    private static void ValidateNormalizedFace(Mat face)
    {
        // Every recognizer input must be a 160×160 single-channel 8-bit image, the shape Observe
        // produces.
        if (face.Empty()
            || face.Width != NormalizedFaceSize
            || face.Height != NormalizedFaceSize
            || face.Type() != MatType.CV_8UC1)
        {
            throw new ArgumentException(
                $"A normalized {NormalizedFaceSize} x {NormalizedFaceSize} grayscale face is required.",
                nameof(face));
        }
    }

    public void Dispose()
    {
        // Repeated calls return early. The profile is cleared before the detector is released.
        if (_disposed)
        {
            return;
        }
        ClearProfile();
        _detector.Dispose();
        _disposed = true;
    }
}
