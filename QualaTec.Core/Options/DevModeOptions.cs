/*
 * Settings bound from the DevMode section, where SkipSso defaults to false.
 */
namespace QualaTec.Core.Options;

public sealed class DevModeOptions
{
    public const string SectionName = "DevMode";

    public bool SkipSso { get; set; }
}
