[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SollaLin.Tests;

/// <summary>
/// tests/run starts the tests with HOME, XDG_DATA_HOME, TMPDIR and MONO_REGISTRY_PATH in a folder of
/// their own, so the data folder and Mono's registry are the test run's, not this machine's.
/// </summary>
internal static class TestEnvironment
{
    public static string Root { get; } = Path.GetTempPath();
}
