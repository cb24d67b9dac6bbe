/*
 * A release record read from JSON, with version, download_url and release_notes mapped onto its
 * three properties.
 */
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace QualaTec.Core.Crm;

public sealed record AppRelease(
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("release_notes")] string ReleaseNotes);
