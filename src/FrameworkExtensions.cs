namespace Normetix.FaceWake;

internal static class FrameworkExtensions
{
    // C# 14 binds byte[].SequenceEqual to the span overload, which an await cannot hold; keep LINQ's.
    internal static bool SequenceEqual(this byte[] first, byte[] second) => Enumerable.SequenceEqual(first, second);

    // net48 lacks these four and Polyfill does not provide them.
    extension(double)
    {
        internal static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        internal static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }

    extension(DateTimeOffset)
    {
        internal static DateTimeOffset UnixEpoch => new(1970, 1, 1, 0, 0, 0, TimeSpan.Zero);
    }

    extension(Array)
    {
        internal static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }
}
