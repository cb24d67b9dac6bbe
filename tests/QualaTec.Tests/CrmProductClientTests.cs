/*
 * Checks that the product client, given 1.0.0 as the current version and the fixture's URL,
 * reports the highest published release with its download address and non-empty notes.
 */
using QualaTec.Core.Crm;

namespace QualaTec.Tests;

public sealed class CrmProductClientTests(Ek5StandInFixture standIn) : IClassFixture<Ek5StandInFixture>
{
    [Fact]
    public async Task LatestReleaseIsTheHighestPublishedVersion()
    {
        var crm = new CrmProductClient(new HttpClient(), "1.0.0", standIn.Url);

        var release = await crm.GetLatestReleaseAsync(CancellationToken.None);

        Assert.Equal(("1.1.0", "https://vendor.example/qualatec/download/1.1.0"), (release.Version, release.DownloadUrl));
        Assert.False(string.IsNullOrEmpty(release.ReleaseNotes));
    }
}
