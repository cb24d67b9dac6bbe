// Stand-in for QuestPDF (not the real library): the global settings the callers set. The licence
// type is only kept; nothing here reads or checks it.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Глобальные настройки библиотеки.</summary>
public static class Settings
{
    /// <summary>Тип лицензии, который указала программа.</summary>
    public static LicenseType? License { get; set; }
}
