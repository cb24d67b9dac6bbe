/*
 * Renders a one-page A4 PDF checklist from a CreateOrderChecklistSnapshot with QuestPDF and saves
 * it in a "checklists" folder under the user config directory. SavePdf converts the snapshot's UTC
 * creation time to local time once and uses that value for both the file name and the header
 * timestamp. It asks the snapshot for its titled sections, splits them into two columns and draws
 * each one through SectionBlock. The static constructor sets the QuestPDF license before any
 * document can be generated. OpenChecklistsFolder creates the folder if needed and hands it to the
 * shell.
 */
using QualaTec.Core.Orders;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QualaTec.App.Services;

/// <summary>
/// PDF-чек-лист «просто перепиши значения в приложение СДЭК» (QuestPDF).
/// </summary>
public static class CreateOrderChecklistStore
{
    /// <summary>
    /// Runs once, before any member of the class is first used, so the license is already set when
    /// SavePdf calls Document.Create and GeneratePdf.
    /// </summary>
    static CreateOrderChecklistStore()
    {
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static string ChecklistsDirectory => Path.Combine(UserConfigStore.ConfigDirectory, "checklists");

    /// <summary>
    /// Directory.CreateDirectory does nothing when the folder already exists, so this can be called
    /// before every save or open and still returns the same path.
    /// </summary>
    public static string EnsureDirectory()
    {
        Directory.CreateDirectory(ChecklistsDirectory);
        return ChecklistsDirectory;
    }

    /// <summary>Строит путь к файлу: <c>checklist_yyyy-MM-dd_HH-mm-ss.pdf</c>.</summary>
    public static string BuildFilePath(DateTime localNow)
    {
        // Creating the folder here means SavePdf never writes into a missing directory; the name
        // carries the local time down to the second.
        var dir = EnsureDirectory();
        return Path.Combine(dir, $"checklist_{localNow:yyyy-MM-dd_HH-mm-ss}.pdf");
    }

    public static string SavePdf(CreateOrderChecklistSnapshot snapshot)
    {
        // Local time is used so the file name and the printed header match the user's clock rather
        // than UTC.
        var localNow = snapshot.CreatedAtUtc.ToLocalTime();
        var path = BuildFilePath(localNow);
        var sections = snapshot.BuildSections();

        Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(22);
                page.DefaultTextStyle(x => x.FontSize(8.5f).FontFamily("Segoe UI").LineHeight(1.15f));

                page.Header().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Text("QualaTec · Чек-лист приёма отправления")
                            .FontSize(12).SemiBold().FontColor(Colors.Green.Darken2);
                        row.ConstantItem(120).AlignRight().Text($"{localNow:dd.MM.yyyy HH:mm}")
                            .FontSize(8).FontColor(Colors.Grey.Darken1);
                    });
                    col.Item().PaddingTop(2).Text(CreateOrderWizard.GetOutcomeTitle(snapshot.Outcome))
                        .FontSize(10).SemiBold().FontColor(Colors.Grey.Darken3);
                    col.Item().PaddingTop(4).LineHorizontal(0.8f).LineColor(Colors.Grey.Lighten2);
                });

                page.Content().PaddingTop(8).Column(col =>
                {
                    col.Spacing(6);

                    // Раскладываем секции в 2 колонки для компактности.
                    var left = new List<(string Title, IReadOnlyList<(string Label, string Value)> Rows)>();
                    var right = new List<(string Title, IReadOnlyList<(string Label, string Value)> Rows)>();
                    // Sections alternate by index: with five sections, indices 0, 2 and 4 go left
                    // and 1 and 3 go right, so the left column holds one extra section when the
                    // count is odd.
                    for (var i = 0; i < sections.Count; i++)
                    {
                        if (i % 2 == 0)
                        {
                            left.Add(sections[i]);
                        }
                        else
                        {
                            right.Add(sections[i]);
                        }
                    }

                    col.Item().Row(row =>
                    {
                        row.RelativeItem().Column(leftCol =>
                        {
                            leftCol.Spacing(6);
                            foreach (var section in left)
                            {
                                leftCol.Item().Element(e => SectionBlock(e, section.Title, section.Rows));
                            }
                        });
                        // Fixed 10-point gutter between the two equal-width relative columns.
                        row.ConstantItem(10);
                        row.RelativeItem().Column(rightCol =>
                        {
                            rightCol.Spacing(6);
                            foreach (var section in right)
                            {
                                rightCol.Item().Element(e => SectionBlock(e, section.Title, section.Rows));
                            }
                        });
                    });

                    var summary = snapshot.SummaryLine;
                    // The summary box is drawn only when the text is non-blank and not exactly
                    // (ordinal) equal to the outcome title already shown in the header.
                    if (!string.IsNullOrWhiteSpace(summary)
                        && !string.Equals(summary, CreateOrderWizard.GetOutcomeTitle(snapshot.Outcome), StringComparison.Ordinal))
                    {
                        col.Item().PaddingTop(2).Border(0.6f).BorderColor(Colors.Grey.Lighten2)
                            .Background(Colors.Grey.Lighten4).Padding(6).Column(box =>
                            {
                                box.Item().Text("Сводка").FontSize(8).SemiBold().FontColor(Colors.Grey.Darken2);
                                box.Item().PaddingTop(2).Text(summary).FontSize(8.5f);
                            });
                    }

                    col.Item().PaddingTop(4).Text(
                        "Не уверены, можно ли отправлять? Спросите в чате поддержки сотрудников СДЭК — не оформляйте наугад.")
                        .FontSize(7.5f).Italic().FontColor(Colors.Grey.Darken1);
                });

                page.Footer().AlignCenter()
                    .Text("QualaTec · один лист · чек-лист приёма")
                    .FontSize(7).FontColor(Colors.Grey.Medium);
            });
        }).GeneratePdf(path);

        // The returned path is the file GeneratePdf just wrote, so callers can open or report it.
        return path;
    }

    private static void SectionBlock(
        IContainer container,
        string title,
        IReadOnlyList<(string Label, string Value)> rows)
    {
        container.Border(0.6f).BorderColor(Colors.Grey.Lighten2).Padding(6).Column(col =>
        {
            col.Item().Text(title).FontSize(9).SemiBold().FontColor(Colors.Green.Darken2);
            col.Item().PaddingTop(3).Column(body =>
            {
                body.Spacing(2);
                foreach (var (label, value) in rows)
                {
                    // Rows with this label are left out of every section block, so summary text
                    // reaches the page only through the separate box driven by SummaryLine.
                    if (label == "Сводка")
                    {
                        continue;
                    }

                    body.Item().Row(row =>
                    {
                        // Relative weights 4 and 6 give the label 40% and the value 60% of the
                        // block's inner width.
                        row.RelativeItem(4).Text(label).FontSize(7.5f).FontColor(Colors.Grey.Darken2);
                        row.RelativeItem(6).Text(value).FontSize(8);
                    });
                }
            });
        });
    }

    /// <summary>Открывает папку с чек-листами в проводнике.</summary>
    public static void OpenChecklistsFolder()
    {
        var dir = EnsureDirectory();
        // With UseShellExecute set to true, the shell opens the directory with its default handler
        // instead of trying to start it as an executable.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
        {
            FileName = dir,
            UseShellExecute = true
        });
    }
}
