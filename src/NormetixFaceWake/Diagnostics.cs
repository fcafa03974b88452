using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;

namespace Normetix.FaceWake;

internal enum DiagnosticLevel
{
    Pass,
    Attention,
    Failure
}

internal sealed record DiagnosticItem(DiagnosticLevel Level, string Name, string Detail);

internal sealed record DiagnosticReport(IReadOnlyList<DiagnosticItem> Items)
{
    internal bool HasFailures => Items.Any(item => item.Level == DiagnosticLevel.Failure);
}
