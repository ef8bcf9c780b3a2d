using System.Runtime.CompilerServices;
using Xunit;

// Settings are process-wide environment variables, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class TestData
{
    /// <summary>A file of tests/Data.</summary>
    public static string File(string name, [CallerFilePath] string source = "") => Path.Combine(Path.GetDirectoryName(source)!, "Data", name);
}
