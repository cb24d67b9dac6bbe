/*
 * Settings bound from the Database section, holding one connection string that is empty by
 * default.
 */
namespace QualaTec.Core.Options;

public sealed class DatabaseOptions
{
    public const string SectionName = "Database";

    public string ConnectionString { get; set; } = string.Empty;
}
