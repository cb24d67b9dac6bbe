// Stand-in for the vendor CRM (not the real one): the product's published releases, and the latest
// of them by version at api/v1/products/qualatec/releases/latest, in the shape CrmProductClient reads.
namespace Ek5StandIn;

public static class CrmEndpoints
{
    public sealed record Release(string Version, string DownloadUrl, string ReleaseNotes);

    /// <summary>Published releases of the product, in no particular order.</summary>
    public static readonly Release[] Releases =
    [
        new("1.1.0", "https://vendor.example/qualatec/download/1.1.0", "Склад: фильтр по паспорту, кеш накладных."),
        new("1.0.0", "https://vendor.example/qualatec/download/1.0.0", "Первая версия."),
    ];

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v1/products/{slug}/releases/latest", (string slug) =>
        {
            if (slug != "qualatec")
                return Results.NotFound();
            var latest = Releases.MaxBy(r => Version.Parse(r.Version))!;
            return Results.Json(new Dictionary<string, string>
            {
                ["version"] = latest.Version,
                ["download_url"] = latest.DownloadUrl,
                ["release_notes"] = latest.ReleaseNotes,
            });
        });
    }
}
