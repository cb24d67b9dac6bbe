// Stand-in for QuestPDF (not the real library): the infrastructure types the callers name — the
// licence type, the container of one layout element, the document container and the text style.
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

/// <summary>Тип лицензии.</summary>
public enum LicenseType
{
    Community
}

/// <summary>Место под один элемент разметки; заполняется методами из <see cref="ContainerExtensions"/>.</summary>
public interface IContainer;

/// <summary>Документ, в который добавляются страницы.</summary>
public interface IDocumentContainer
{
    /// <summary>Добавляет страницу (при переполнении она продолжается на следующих листах).</summary>
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Стиль текста по умолчанию для страницы.</summary>
public sealed class TextStyle
{
    internal float Size = 12;
    internal string Family = "Segoe UI";
    internal float Height = 1.2f;

    /// <summary>Размер шрифта в пунктах.</summary>
    public TextStyle FontSize(float value)
    {
        Size = value;
        return this;
    }

    /// <summary>Семейство шрифта (подбирается среди шрифтов системы, см. FontResolver.cs).</summary>
    public TextStyle FontFamily(string value)
    {
        Family = value;
        return this;
    }

    /// <summary>Высота строки как доля размера шрифта.</summary>
    public TextStyle LineHeight(float value)
    {
        Height = value;
        return this;
    }
}
