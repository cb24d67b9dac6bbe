namespace QualaTec.Core.Orders;

/// <summary>Что и в какой последовательности менеджер озвучивает по ответу API (без ЛК).</summary>
public sealed record TariffManagerOfferScript(
    string PitchLine,
    string PriceRangeLine,
    string FastestLine,
    string MostConvenientLine,
    string LowestPriceLine)
{
    /// <summary>
    /// Blocks are joined in the order price range, pitch, then offers, with blank lines between
    /// them. Blank lines and empty blocks are dropped, so no extra separators appear.
    /// </summary>
    public string FullText =>
        string.Join("\n\n", new[] { PriceRangeLine, PitchLine,
            string.Join("\n", new[] { FastestLine, MostConvenientLine, LowestPriceLine }.Where(s => !string.IsNullOrWhiteSpace(s))),
        }.Where(s => !string.IsNullOrWhiteSpace(s)));
}
