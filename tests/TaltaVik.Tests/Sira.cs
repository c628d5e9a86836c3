using Xunit.Abstractions;

[assembly: TestCollectionOrderer("TaltaVik.Tests.Sira", "TaltaVik.Tests")]

namespace TaltaVik.Tests;

/// <summary>
/// The one-click-run tests build the main window without a message loop; the window tests that ran
/// after them in the same process could not finish their jobs (seen here), so those run last.
/// </summary>
public sealed class Sira : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> koleksiyonlar) =>
        koleksiyonlar.OrderBy(k => k.DisplayName.Contains(nameof(AkisTestleri)) ? 1 : 0).ThenBy(k => k.DisplayName, StringComparer.Ordinal);
}
