/*
 * Runs an in-process self-check of the installer's runtime pieces and throws
 * InvalidOperationException with a descriptive message at the first failed expectation. RunAsync
 * first runs the two synchronous checks: vote consensus, and preview sizing and encoding. It then
 * runs the manifest and encrypted-profile checks against a shared temporary directory, which is
 * emptied and removed afterwards. Each check calls the production static methods directly. Require
 * and ExpectAsync turn each outcome into either silence or an exception.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OpenCvSharp;
using Size = System.Drawing.Size;

namespace Normetix.FaceWake;

internal static class RuntimeSelfTests
{
    /// <summary>
    /// Passed as the first argument to every ProfileStore save and load below, so the profile
    /// written here can be read back. Any other 64-character value must make the load fail.
    /// </summary>
    private const string FaceRecognizerSha256 = "69366FEDC30DE8CBD403364C74301C1390EDC0DC5F972B06686A2C009548DD1B";

    /// <summary>
    /// Returns normally only if every check passes. Any failed Require or ExpectAsync escapes to
    /// the caller after the finally block has cleaned up.
    /// </summary>
    internal static async Task RunAsync()
    {
        TestConsensus();
        TestPreviewPipeline();
        string directory = Directory.CreateTempSubdirectory("Normetix.FaceWake.RuntimeTests.").FullName;
        try
        {
            await TestManifestAsync(directory).ConfigureAwait(false);
            await TestProfilePersistenceAsync(directory).ConfigureAwait(false);
        }
        finally
        {
            // Files are deleted first because Directory.Delete without the recursive flag throws
            // on a non-empty directory.
            foreach (string file in Directory.EnumerateFiles(directory)) File.Delete(file);
            Directory.Delete(directory);
        }
    }

    /// <summary>
    /// Walks RecognitionService.RecordRecognitionVote through a timeline of votes, where the shared
    /// queue is the state carried from call to call.
    /// </summary>
    private static void TestConsensus()
    {
        Queue<(DateTimeOffset Timestamp, bool Match)> votes = [];
        DateTimeOffset start = DateTimeOffset.UnixEpoch;
        for (int index = 0; index < 4; index++)
            Require(!RecognitionService.RecordRecognitionVote(votes, start.AddMilliseconds(index * 300), true), "Wake was allowed before five observations.");
        // The fifth observation at 1200 ms is false, so no wake happens even though four of the
        // five recorded votes match.
        Require(!RecognitionService.RecordRecognitionVote(votes, start.AddMilliseconds(1200), false), "A currently nonmatching face triggered wake.");
        // At 1500 ms the window holds the votes at 300, 600, 900, 1200 (false) and 1500. That is
        // four matches out of five with the current vote true, so wake is expected.
        Require(RecognitionService.RecordRecognitionVote(votes, start.AddMilliseconds(1500), true), "A matching face with four of five votes failed consensus.");
        // A null vote must empty the queue entirely rather than count as a non-match.
        Require(!RecognitionService.RecordRecognitionVote(votes, start.AddMilliseconds(1600), null) && votes.Count == 0, "A rejected/ambiguous observation retained earlier votes.");
        Require(!RecognitionService.RecordRecognitionVote(votes, start.AddMilliseconds(1700), true), "One face after a quality rejection triggered wake.");
        // Six seconds after the earlier votes, only the new vote may remain.
        Require(!RecognitionService.RecordRecognitionVote(votes, start.AddSeconds(6), true) && votes.Count == 1, "Expired votes survived the consensus deadline.");
        // A timestamp earlier than the last stored one must also drop the older votes, leaving
        // just this one.
        Require(!RecognitionService.RecordRecognitionVote(votes, start.AddSeconds(1), true) && votes.Count == 1, "A backwards clock change preserved stale votes.");
    }

    private static void TestPreviewPipeline()
    {
        // Covers a wide, a 4:3 and a nearly square field, so the bounds must be limited by height
        // in one case and by width in another.
        foreach (Size available in new[] { new Size(832, 140), new Size(640, 480), new Size(320, 300) })
        {
            Rectangle field = SettingsForm.CalculatePreviewBounds(available);
            Require(field.Width <= available.Width && field.Height <= available.Height, "Preview bounds exceeded the available field.");
            // A tolerance of 0.02 allows for integer rounding of the width and height.
            Require(Math.Abs((double)field.Width / field.Height - 4d / 3d) < 0.02, "Preview field did not preserve the camera aspect ratio.");
        }

        using Mat synthetic = Mat.Zeros(8, 8, MatType.CV_8UC3).ToMat();
        // Makes an 8x8 black frame with a white 2x2 square covering pixels 3..4, so pixel (4,4)
        // lies at the centre.
        Cv2.Rectangle(synthetic, new OpenCvSharp.Rect(3, 3, 2, 2), Scalar.White, Cv2.FILLED);
        byte[] encoded = RecognitionService.EncodePreviewFrameForDisplay(synthetic);
        // "BM" is the BMP file signature, and more than 64 bytes rules out a bare header with no
        // pixel data.
        Require(encoded.Length > 64 && encoded[0] == 'B' && encoded[1] == 'M', "Preview frame did not encode as an in-memory bitmap.");
        using MemoryStream stream = new MemoryStream(encoded);
        using Bitmap bitmap = new Bitmap(stream);
        using Bitmap zoomed = SettingsForm.CreateZoomedPreviewImage(bitmap, 200);
        Require(zoomed.Width == bitmap.Width && zoomed.Height == bitmap.Height, "Zoomed preview changed the display bitmap dimensions.");
        // Zooming to 200 around the centre must still show the white square, so the brightness at
        // (4,4) stays above 0.8.
        Require(zoomed.GetPixel(4, 4).GetBrightness() > 0.8f, "Zoomed preview did not keep the center of the camera frame visible.");
    }

    private static async Task TestManifestAsync(string directory)
    {
        string manifestPath = Path.Combine(directory, Path.GetFileName(AppPaths.ManifestPath));
        // Covers invalid JSON, a null document, null or null-element file lists, null fields, and
        // an entry whose path climbs out of the directory. The manifest must be rejected in every
        // case.
        foreach (string malformed in new[] { "{", "null", "{\"version\":1,\"files\":null}", "{\"version\":1,\"files\":[null]}", "{\"version\":1,\"files\":[{\"file\":null,\"sha256\":null}]}", $"{{\"version\":1,\"files\":[{{\"file\":\"../outside.xml\",\"sha256\":null}}]}}" })
        {
            await File.WriteAllTextAsync(manifestPath, malformed).ConfigureAwait(false);
            Require(!(await ModelIntegrity.ValidateDirectoryAsync(directory).ConfigureAwait(false)).IsReady, "Malformed manifest was accepted.");
        }

        // Restores the real manifest and cascade, so the next check proves that a correct pair is
        // accepted.
        File.Copy(AppPaths.ManifestPath, manifestPath, overwrite: true);
        string cascadePath = Path.Combine(directory, "haarcascade_frontalface_alt.xml");
        File.Copy(AppPaths.CascadePath, cascadePath);
        Require((await ModelIntegrity.ValidateDirectoryAsync(directory).ConfigureAwait(false)).IsReady, "The pinned cascade was rejected.");

        // FileShare.None keeps the cascade open exclusively, so validation cannot read it while
        // this using block lasts.
        using (FileStream lockedStream = new FileStream(cascadePath, FileMode.Open, FileAccess.Read, FileShare.None))
            Require(!(await ModelIntegrity.ValidateDirectoryAsync(directory).ConfigureAwait(false)).IsReady, "An unreadable cascade was accepted.");

        await File.WriteAllTextAsync(cascadePath, "corrupted test asset").ConfigureAwait(false);
        Require(!(await ModelIntegrity.ValidateDirectoryAsync(directory).ConfigureAwait(false)).IsReady, "A corrupt cascade was accepted.");

        using CancellationTokenSource canceled = new CancellationTokenSource();
        canceled.Cancel();
        // The token is already canceled, so validation must throw OperationCanceledException
        // rather than return a result.
        await ExpectAsync<OperationCanceledException>(() => ModelIntegrity.ValidateDirectoryAsync(directory, canceled.Token)).ConfigureAwait(false);
    }

    private static async Task TestProfilePersistenceAsync(string directory)
    {
        string path = Path.Combine(directory, "synthetic-profile.dat");
        List<Mat> samples = [];
        byte[]? expected = null, beforeRejectedWrite = null;
        string serialized = string.Empty;
        try
        {
            // Each sample shifts the rectangle by one pixel and raises its gray level by one, so
            // no two training images are identical.
            for (int index = 0; index < FaceEngine.EnrollmentSampleCount; index++)
            {
                Mat sample = Mat.Zeros(FaceEngine.NormalizedFaceSize, FaceEngine.NormalizedFaceSize, MatType.CV_8UC1).ToMat();
                Cv2.Rectangle(sample, new OpenCvSharp.Rect(20 + index, 24, 95, 110), new Scalar(100 + index), Cv2.FILLED);
                Cv2.Circle(sample, new OpenCvSharp.Point(58, 66), 9, Scalar.White, Cv2.FILLED);
                samples.Add(sample);
            }

            serialized = FaceEngine.TrainAndSerialize(samples);
            expected = Encoding.UTF8.GetBytes(serialized);
            await ProfileStore.SaveSerializedModelToPathAsync(serialized, FaceRecognizerSha256, path).ConfigureAwait(false);
            // FixedTimeEquals compares the decrypted model with the serialized text byte for byte.
            using (DecryptedLbphProfile? profile = ProfileStore.LoadFromPath(FaceRecognizerSha256, path))
                Require(profile is not null && CryptographicOperations.FixedTimeEquals(expected, profile.SerializedModel), "Encrypted profile read-back differed.");

            // Saves once more and snapshots the file, so the following failed and canceled saves
            // can be checked against these exact bytes.
            await ProfileStore.SaveSerializedModelToPathAsync(serialized, FaceRecognizerSha256, path).ConfigureAwait(false);
            beforeRejectedWrite = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            // A string of 256 'x' characters is not a serialized model, so the save must throw and
            // leave the file untouched.
            await ExpectAsync<Exception>(() => ProfileStore.SaveSerializedModelToPathAsync(new string('x', 256), FaceRecognizerSha256, path)).ConfigureAwait(false);
            Require(beforeRejectedWrite.SequenceEqual(await File.ReadAllBytesAsync(path).ConfigureAwait(false)), "An invalid model replaced the existing profile.");

            using CancellationTokenSource canceled = new CancellationTokenSource();
            canceled.Cancel();
            await ExpectAsync<OperationCanceledException>(() => ProfileStore.SaveSerializedModelToPathAsync(serialized, FaceRecognizerSha256, path, canceled.Token)).ConfigureAwait(false);
            Require(beforeRejectedWrite.SequenceEqual(await File.ReadAllBytesAsync(path).ConfigureAwait(false)), "A canceled save replaced the existing profile.");
            // Both the rejected save and the canceled save must clean up any *.tmp file they
            // created.
            Require(!Directory.EnumerateFiles(directory, "*.tmp").Any(), "A save left a temporary profile behind.");

            // LoadFromPath is synchronous, so Task.Run wraps it for ExpectAsync. Loading with a
            // different 64-character value must throw InvalidDataException.
            await ExpectAsync<InvalidDataException>(() => Task.Run(() => ProfileStore.LoadFromPath(new string('a', 64), path))).ConfigureAwait(false);
        }
        finally
        {
            // Zeroes the byte copies of the model and the sample images, even when a check has
            // already thrown.
            if (expected is not null) CryptographicOperations.ZeroMemory(expected);
            if (beforeRejectedWrite is not null) CryptographicOperations.ZeroMemory(beforeRejectedWrite);
            serialized = string.Empty;
            foreach (Mat sample in samples) PrivacyMemory.ClearAndDispose(sample);
        }
    }

    /// <summary>
    /// A TException, or any type derived from it, counts as success. Any other exception
    /// propagates, and finishing with no exception throws InvalidOperationException naming the
    /// expected type.
    /// </summary>
    private static async Task ExpectAsync<TException>(Func<Task> action) where TException : Exception
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (TException)
        {
            return;
        }

        throw new InvalidOperationException($"Expected {typeof(TException).Name}.");
    }

    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
