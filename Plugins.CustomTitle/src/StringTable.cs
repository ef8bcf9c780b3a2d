/// <summary>
/// The table of this plug-in's hidden strings is not part of this source. This class exists only so
/// that the code builds; every lookup fails.
/// </summary>
internal static class StringTable
{
    internal static string fv(int index) =>
        throw new NotSupportedException($"String {index}: the hidden string table is not part of this source.");
}
