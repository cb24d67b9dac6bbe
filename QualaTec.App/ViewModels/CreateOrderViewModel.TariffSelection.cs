/*
 * Drives the tariff step of the order wizard: choosing a quote from the loaded tariffs, restoring
 * a saved choice after a reload, and recalculating insurance, mandatory box, extra lines and
 * totals for it. Choosing a quote copies its code, mode, service id, class and cost into
 * view-model properties, clears the previous calculation state, then starts a recalculation whose
 * result ApplyCalculationResult writes back into the cart and the packaging extras list. Each
 * packaging extra item is built with SchedulePackagingCartRecalc as its callback, and that method
 * debounces a recalculation through a shared cancellation source. _packagingRecalcSuppress is
 * raised while the code itself fills the declared cost or rebuilds the extras, so those writes do
 * not start a recalculation. Blocking rules decide which quotes can be chosen, and the final price
 * comes from calculation data when present, otherwise from the approximate price, otherwise from
 * the delivery cost.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Infrastructure.Ek5;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel
{
    /// <summary>
    /// Removes a saved package description and then reloads the list, so the view shows what the
    /// store now holds. Items that are null, marked as not removable, or have a blank description
    /// return before the store is touched.
    /// </summary>
    [RelayCommand]
    private async Task RemovePopularPackageDescription(PopularPackageDescription? item)
    {
        if (item is null || !item.CanRemove || string.IsNullOrWhiteSpace(item.Description))
        {
            return;
        }

        try
        {
            await _popularPackageDescriptions.RemoveAsync(item.Description);
            await LoadPopularPackageDescriptionsAsync();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Removes a city from the popular list and reloads it. Only a null argument is filtered out;
    /// what counts as a match is left to the store.
    /// </summary>
    [RelayCommand]
    private async Task RemovePopularCity(LocalityCitySuggestion? city)
    {
        if (city is null)
        {
            return;
        }

        try
        {
            await _popularCities.RemoveAsync(city);
            await LoadPopularCitiesAsync();
        }
        catch
        {
        }
    }

    [RelayCommand]
    private void SetTariffListFilter(string? filterKey)
    {
        // The key is trimmed and upper-cased before matching, so " pickup " selects ToPickupPoint.
        // A null key or any unknown key falls back to All.
        TariffListFilter = filterKey?.Trim().ToUpperInvariant() switch
        {
            "EXPRESS" => CreateOrderTariffListFilter.ExpressToDoor,
            "ECONOMY" => CreateOrderTariffListFilter.EconomyToDoor,
            "PICKUP" => CreateOrderTariffListFilter.ToPickupPoint,
            _ => CreateOrderTariffListFilter.All,
        };
    }

    /// <summary>
    /// Selecting a quote replaces the whole current selection and restarts the price calculation
    /// for the new tariff.
    /// </summary>
    [RelayCommand]
    private async Task SelectTariffQuote(OrderTariffQuoteOption? option)
    {
        if (option is null || IsQuoteBlocked(option))
        {
            // A blocked option sets a status message explaining why it is unavailable. A null
            // option returns without any message.
            if (option is not null && IsQuoteBlocked(option))
            {
                StatusMessage = "Тариф с авиа недоступен: продукты в незаводской упаковке";
            }

            return;
        }

        SelectedEk5TariffCode = option.Code;
        SelectedEk5TariffName = option.Name;
        SelectedEk5TariffModeCode = option.ModeCode;
        SelectedEk5GeneralServiceId = option.GeneralServiceId;
        // The wizard class is derived from the quote itself, not from the list filter that is
        // currently active.
        SelectedTariff = CreateOrderWizard.ClassifyTariff(option);
        SelectedDeliveryCost = option.Cost;
        // Formatted with the invariant culture and at most two decimals, so 1250.50 becomes
        // "1250.5" and 300.00 becomes "300".
        ApproximatePrice = option.Cost.ToString("0.##", CultureInfo.InvariantCulture);
        // Clearing has to come before the sync. With no insurance, box, total or extra lines left,
        // ResolveSpeakTotalAmount falls through to the ApproximatePrice set just above, so
        // FinalPrice reflects only the new delivery cost until the calculation returns.
        ClearInsuranceQuoteState();
        SyncFinalPriceFromSpeakTotal();

        // A door-delivery tariff drops any pickup office chosen earlier.
        if (option.IsToDoor)
        {
            ClearPickupOfficeSelection(true);
        }

        OnPropertyChanged(nameof(IsExpressSelected));
        OnPropertyChanged(nameof(IsEconomySelected));
        OnPropertyChanged(nameof(IsPickupSelected));
        OnPropertyChanged(nameof(IsPosylochkaSelected));
        OnPropertyChanged(nameof(CartTariffLine));
        RefreshTariffSelectionFlags();
        GoNextCommand.NotifyCanExecuteChanged();
        // The draft is saved before the awaited calculation, so the tariff choice is kept even if
        // the calculation is slow or fails.
        ScheduleDraftSave();
        await LoadInsuranceQuoteForSelectedTariffAsync(option);
    }

    /// <summary>
    /// Cancels the insurance and the debounced packaging work through their token sources, then
    /// resets every value that came from the previous calculation. DeclaredCostText is emptied so
    /// that SeedDeclaredCostFromInsurance can fill it from the next quote's minimum.
    /// </summary>
    private void ClearInsuranceQuoteState()
    {
        _insuranceCalcCts?.Cancel();
        _packagingRecalcCts?.Cancel();
        TariffInsuranceQuote = null;
        TariffMandatoryBox = null;
        TariffCalculationTotalCost = null;
        InsuranceQuoteFailed = false;
        IsLoadingInsuranceQuote = false;
        _tariffExtraLines = Array.Empty<OrderCalculationExtraLine>();
        ClearCartExtraLines();
        ClearPackagingExtraServices();
        DeclaredCostText = string.Empty;
    }

    private void ClearCartExtraLines()
    {
        CartExtraLines.Clear();
        OnPropertyChanged(nameof(ShowCartExtraLines));
    }

    private void ClearPackagingExtraServices()
    {
        PackagingExtraServices.Clear();
        FilteredPackagingExtraServices.Clear();
        PackagingExtraSearchQuery = string.Empty;
        OnPropertyChanged(nameof(ShowPackagingExtraServices));
        OnPropertyChanged(nameof(ShowPackagingExtraSearchEmpty));
    }

    /// <summary>
    /// Rebuilds the visible extras from the full list. An empty or whitespace query keeps every
    /// item. Otherwise an item is kept when its name or its code contains the query, ignoring case.
    /// </summary>
    private void RefreshFilteredPackagingExtras()
    {
        FilteredPackagingExtraServices.Clear();
        var query = PackagingExtraSearchQuery?.Trim() ?? string.Empty;
        foreach (var item in PackagingExtraServices)
        {
            if (string.IsNullOrEmpty(query)
                || item.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                || item.Code.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                FilteredPackagingExtraServices.Add(item);
            }
        }

        OnPropertyChanged(nameof(ShowPackagingExtraSearchEmpty));
    }

    /// <summary>
    /// Looks up the loaded quote for the stored selection. The code must match ordinally. Among
    /// matching quotes, one with the stored mode wins, then one with the stored cost (only when
    /// that cost is above zero), otherwise the first match. For example, with two "X" quotes
    /// costing 500 and 700, no mode and a stored cost of 700, the second one is returned.
    /// </summary>
    private OrderTariffQuoteOption? FindSelectedTariffQuote()
    {
        if (string.IsNullOrWhiteSpace(SelectedEk5TariffCode))
        {
            return null;
        }

        var candidates = _allLoadedTariffs
            .Where(q => string.Equals(q.Code, SelectedEk5TariffCode, StringComparison.Ordinal))
            .ToList();
        if (candidates.Count == 0)
        {
            return null;
        }

        if (!string.IsNullOrWhiteSpace(SelectedEk5TariffModeCode))
        {
            var byMode = candidates.FirstOrDefault(q =>
                string.Equals(q.ModeCode, SelectedEk5TariffModeCode, StringComparison.Ordinal));
            if (byMode is not null)
            {
                return byMode;
            }
        }

        if (SelectedDeliveryCost > 0m)
        {
            var byCost = candidates.FirstOrDefault(q => q.Cost == SelectedDeliveryCost);
            if (byCost is not null)
            {
                return byCost;
            }
        }

        return candidates[0];
    }

    /// <summary>
    /// Restores a saved choice after the tariffs reload. The saved values are written first because
    /// FindSelectedTariffQuote reads the code, mode and cost from these properties.
    /// </summary>
    private void TryRestoreSelectedTariffAfterLoad(
        string code,
        string? modeCode,
        string name,
        CreateOrderTariffChoice tariff,
        string approximatePrice,
        decimal deliveryCost,
        bool reloadInsurance)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        SelectedEk5TariffCode = code;
        SelectedEk5TariffModeCode = modeCode;
        SelectedEk5TariffName = name ?? string.Empty;
        SelectedTariff = tariff;
        SelectedDeliveryCost = deliveryCost;
        ApproximatePrice = approximatePrice ?? string.Empty;

        var option = FindSelectedTariffQuote();
        // If the saved tariff is missing from the new list or is now blocked, the whole selection
        // is reset to None, so the wizard cannot continue with a tariff that is no longer offered.
        if (option is null || IsQuoteBlocked(option))
        {
            SelectedEk5TariffCode = null;
            SelectedEk5TariffModeCode = null;
            SelectedEk5TariffName = string.Empty;
            SelectedEk5GeneralServiceId = null;
            SelectedTariff = CreateOrderTariffChoice.None;
            ApproximatePrice = string.Empty;
            SelectedDeliveryCost = 0m;
            RefreshTariffSelectionFlags();
            GoNextCommand.NotifyCanExecuteChanged();
            return;
        }

        SelectedEk5TariffCode = option.Code;
        SelectedEk5TariffModeCode = option.ModeCode;
        SelectedEk5TariffName = option.Name;
        SelectedEk5GeneralServiceId = option.GeneralServiceId;
        SelectedTariff = CreateOrderWizard.ClassifyTariff(option);
        SelectedDeliveryCost = option.Cost;
        // The saved approximate price is kept unless it is blank or the saved delivery cost was
        // not positive. In those cases it is rebuilt from the fresh quote cost.
        if (string.IsNullOrWhiteSpace(ApproximatePrice) || deliveryCost <= 0m)
        {
            ApproximatePrice = option.Cost.ToString("0.##", CultureInfo.InvariantCulture);
        }

        OnPropertyChanged(nameof(IsExpressSelected));
        OnPropertyChanged(nameof(IsEconomySelected));
        OnPropertyChanged(nameof(IsPickupSelected));
        OnPropertyChanged(nameof(IsPosylochkaSelected));
        OnPropertyChanged(nameof(CartTariffLine));
        RefreshTariffSelectionFlags();
        GoNextCommand.NotifyCanExecuteChanged();

        if (reloadInsurance)
        {
            // The recalculation is started without awaiting it, because this method is
            // synchronous.
            _ = LoadInsuranceQuoteForSelectedTariffAsync(option);
        }
    }

    /// <summary>
    /// Writes the saved choice back without checking it against the loaded tariffs. It sets no
    /// general service id, raises no per-tariff property changes and starts no recalculation.
    /// </summary>
    private void ReapplyPendingTariffSelection(
        string code,
        string? modeCode,
        string name,
        CreateOrderTariffChoice tariff,
        string approximatePrice,
        decimal deliveryCost)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        SelectedEk5TariffCode = code;
        SelectedEk5TariffModeCode = modeCode;
        SelectedEk5TariffName = name ?? string.Empty;
        SelectedTariff = tariff;
        SelectedDeliveryCost = deliveryCost;
        ApproximatePrice = approximatePrice ?? string.Empty;
        RefreshTariffSelectionFlags();
        GoNextCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Picks the total in priority order. Any calculation data (insurance, box, a positive total or
    /// extra lines) goes through SpeakTotal. Otherwise a positive ApproximatePrice is used,
    /// otherwise the delivery cost. For example, with no calculation data, ApproximatePrice "0" and
    /// a delivery cost of 450, the result is 450.
    /// </summary>
    private decimal ResolveSpeakTotalAmount()
    {
        if (TariffInsuranceQuote is not null
            || TariffMandatoryBox is not null
            || (TariffCalculationTotalCost.HasValue && TariffCalculationTotalCost.Value > 0m)
            || _tariffExtraLines.Count > 0)
        {
            return CreateOrderWizard.SpeakTotal(
                SelectedDeliveryCost,
                TariffInsuranceQuote,
                TariffMandatoryBox,
                TariffCalculationTotalCost,
                _tariffExtraLines);
        }

        if (decimal.TryParse(
                ApproximatePrice,
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var approx)
            && approx > 0m)
        {
            return approx;
        }

        return SelectedDeliveryCost;
    }

    private void SyncFinalPriceFromSpeakTotal()
    {
        var total = ResolveSpeakTotalAmount();
        // A total of zero or less leaves FinalPrice empty rather than showing "0".
        FinalPrice = total > 0m ? total.ToString("0.##", CultureInfo.InvariantCulture) : string.Empty;
    }

    /// <summary>
    /// Commas are turned into dots before parsing, so "1250,5" reads as 1250.5. Blank, unparsable
    /// or negative text gives null.
    /// </summary>
    private decimal? TryParseDeclaredCost()
    {
        if (string.IsNullOrWhiteSpace(DeclaredCostText))
        {
            return null;
        }

        if (!decimal.TryParse(
                DeclaredCostText.Replace(',', '.'),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out var value)
            || value < 0m)
        {
            return null;
        }

        return value;
    }

    /// <summary>
    /// With a positive insurance minimum and clampToFloor set, a missing or lower value is raised
    /// to the minimum. Without clamping, the parsed value is sent as entered, and the minimum is
    /// used only when nothing was entered. Example: minimum 1000 and text "500" give 1000 when
    /// clamped and 500 when not.
    /// </summary>
    private decimal? ResolveDeclaredCostForRequest(bool clampToFloor)
    {
        var parsed = TryParseDeclaredCost();
        var floor = TariffInsuranceQuote?.MinDeclaredCost;
        if (floor is > 0m && clampToFloor)
        {
            if (!parsed.HasValue || parsed.Value < floor.Value)
            {
                return floor;
            }
        }

        return parsed ?? (floor is > 0m ? floor : null);
    }

    /// <summary>
    /// True only when a positive minimum exists and the entered value is missing or below it.
    /// Without insurance or a minimum, nothing is below the floor.
    /// </summary>
    private bool IsDeclaredCostBelowFloor()
    {
        var floor = TariffInsuranceQuote?.MinDeclaredCost;
        if (floor is null || floor <= 0m)
        {
            return false;
        }

        var parsed = TryParseDeclaredCost();
        return !parsed.HasValue || parsed.Value < floor.Value;
    }

    /// <summary>
    /// Reads the full list rather than the filtered one, so extras hidden by the search box are
    /// still sent. Items whose ToSelectionOrNull returns null are left out.
    /// </summary>
    private IReadOnlyList<OrderAdditionalServiceSelection> BuildSelectedExtraServicePayload()
    {
        var selections = new List<OrderAdditionalServiceSelection>();
        foreach (var item in PackagingExtraServices)
        {
            var selection = item.ToSelectionOrNull();
            if (selection is not null)
            {
                selections.Add(selection);
            }
        }

        return selections;
    }

    /// <summary>
    /// The callback given to each extra item. The suppress flag ends it first, so programmatic
    /// updates do nothing. The draft is saved only outside a draft restore and once the draft has
    /// been initialised.
    /// </summary>
    private void SchedulePackagingCartRecalc()
    {
        if (_packagingRecalcSuppress)
        {
            return;
        }

        if (!_isRestoringDraft && _draftInitialized)
        {
            ScheduleDraftSave();
        }

        // Extras change the price only in the PackagingCalc and ConfirmMeasuresInsurance phases. Elsewhere the draft is
        // saved but nothing is recalculated.
        if (Phase is not (CreateOrderPhase.PackagingCalc or CreateOrderPhase.ConfirmMeasuresInsurance))
        {
            return;
        }

        // With no selected quote that still matches the loaded list, there is nothing to
        // recalculate.
        var option = FindSelectedTariffQuote();
        if (option is null)
        {
            return;
        }

        _ = DebouncedPackagingRecalcAsync(option);
    }

    /// <summary>
    /// Each call cancels the previous token source, so a burst of changes within 450 ms leads to a
    /// single recalculation with the latest state. A cancelled delay or load ends quietly.
    /// </summary>
    private async Task DebouncedPackagingRecalcAsync(OrderTariffQuoteOption option)
    {
        _packagingRecalcCts?.Cancel();
        _packagingRecalcCts = new CancellationTokenSource();
        var ct = _packagingRecalcCts.Token;
        try
        {
            await Task.Delay(450, ct);
            await LoadInsuranceQuoteForSelectedTariffAsync(option, includeUserExtras: true, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// The default form leaves out user-chosen extras and cannot be cancelled from outside.
    /// </summary>
    private async Task LoadInsuranceQuoteForSelectedTariffAsync(OrderTariffQuoteOption option) =>
        await LoadInsuranceQuoteForSelectedTariffAsync(option, false, CancellationToken.None);

    /// <summary>
    /// Forwards to RecalculateAsync with the arguments reordered.
    /// </summary>
    private Task LoadInsuranceQuoteForSelectedTariffAsync(
        OrderTariffQuoteOption option,
        bool includeUserExtras,
        CancellationToken externalCt) => RecalculateAsync(includeUserExtras, externalCt, option);

    /// <summary>
    /// Stores a calculation result and refreshes every cart and insurance label that depends on it.
    /// resetExtraSelections makes the extras list rebuild and consumes the pending draft extras.
    /// </summary>
    private void ApplyCalculationResult(OrderCalculationResult result, bool resetExtraSelections)
    {
        TariffInsuranceQuote = result.Insurance;
        TariffMandatoryBox = result.MandatoryBox;
        TariffCalculationTotalCost = result.TotalCost;
        _tariffExtraLines = result.ExtraLines ?? Array.Empty<OrderCalculationExtraLine>();
        // A missing or non-positive delivery cost in the result leaves the quoted cost in place.
        if (result.DeliveryCost is > 0m)
        {
            SelectedDeliveryCost = result.DeliveryCost.Value;
        }

        // The quote counts as failed only when there is neither insurance nor a box and no
        // additional services came back either.
        if (result.Insurance is null && result.MandatoryBox is null)
        {
            InsuranceQuoteFailed = result.AdditionalServices.Count == 0;
        }
        else
        {
            InsuranceQuoteFailed = false;
        }

        // The declared cost is seeded before the extras are merged. Both steps raise the suppress
        // flag, so neither one schedules a recalculation.
        SeedDeclaredCostFromInsurance(result.Insurance, resetExtraSelections);
        MergePackagingExtraServices(result.AdditionalServices ?? Array.Empty<OrderAdditionalServiceOption>(), resetExtraSelections);
        ReplaceCartExtraLines(_tariffExtraLines);

        OnPropertyChanged(nameof(SelectedTariffCostLabel));
        OnPropertyChanged(nameof(TariffInsuranceBreakdownLabel));
        OnPropertyChanged(nameof(ShowTariffInsuranceBreakdown));
        OnPropertyChanged(nameof(CartTotalLabel));
        OnPropertyChanged(nameof(CartDeliveryLine));
        OnPropertyChanged(nameof(ShowCartDeliveryLine));
        OnPropertyChanged(nameof(CartBoxLine));
        OnPropertyChanged(nameof(ShowCartBoxLine));
        OnPropertyChanged(nameof(CartInsuranceLine));
        OnPropertyChanged(nameof(ShowCartInsuranceLine));
        OnPropertyChanged(nameof(PackagingInsuranceStatusText));
        OnPropertyChanged(nameof(ShowPackagingInsuranceStatus));
        OnPropertyChanged(nameof(OfferInsuranceCheckLabel));
        OnPropertyChanged(nameof(ShowInsuranceDeclineReason));

        // A draft restored with extras needs one follow-up calculation that includes them. The
        // flag is cleared first so the follow-up runs only once.
        if (resetExtraSelections && _pendingDraftNeedsExtrasRecalc)
        {
            _pendingDraftNeedsExtrasRecalc = false;
            var option = FindSelectedTariffQuote();
            // Because of pattern precedence this reads as TariffOffer, or PackagingCalc, or any phase after
            // PackagingCalc + 1 up to ConfirmMeasuresInsurance. The phase right after PackagingCalc does not qualify.
            if (option is not null
                && Phase is CreateOrderPhase.TariffOffer or CreateOrderPhase.PackagingCalc
                    or > CreateOrderPhase.PackagingCalc + 1 and <= CreateOrderPhase.ConfirmMeasuresInsurance)
            {
                _ = LoadInsuranceQuoteForSelectedTariffAsync(option, includeUserExtras: true, CancellationToken.None);
            }
        }
    }

    /// <summary>
    /// A pending draft value takes precedence and is consumed once, even when there is no
    /// insurance. Otherwise the field is filled from the insurance minimum only when forced or when
    /// the field is blank.
    /// </summary>
    private void SeedDeclaredCostFromInsurance(OrderInsuranceQuote? insurance, bool force)
    {
        if (!string.IsNullOrWhiteSpace(_pendingDraftDeclaredCost))
        {
            _packagingRecalcSuppress = true;
            try
            {
                DeclaredCostText = _pendingDraftDeclaredCost;
            }
            finally
            {
                _packagingRecalcSuppress = false;
                _pendingDraftDeclaredCost = null;
            }

            return;
        }

        if (insurance is null)
        {
            return;
        }

        if (!force && !string.IsNullOrWhiteSpace(DeclaredCostText))
        {
            return;
        }

        // A minimum of zero or less counts as absent, so the field is left unchanged. A minimum of
        // 2000 is written as "2000".
        var floor = insurance.MinDeclaredCost > 0m ? insurance.MinDeclaredCost : (decimal?)null;
        if (floor is not > 0m)
        {
            return;
        }

        _packagingRecalcSuppress = true;
        try
        {
            DeclaredCostText = floor.Value.ToString("0.##", CultureInfo.InvariantCulture);
        }
        finally
        {
            _packagingRecalcSuppress = false;
        }
    }

    /// <summary>
    /// Only packaging catalog items are shown, sorted by name in the current culture, ignoring
    /// case.
    /// </summary>
    private void MergePackagingExtraServices(IReadOnlyList<OrderAdditionalServiceOption> catalog, bool resetSelections)
    {
        var packaging = catalog.Where(s => s.IsPackagingCatalogItem).OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        var draftExtras = _pendingDraftExtras;
        if (resetSelections)
        {
            _pendingDraftExtras = null;
        }

        _packagingRecalcSuppress = true;
        try
        {
            // On a reset, or when the list is empty, the list is rebuilt. Draft selections are
            // matched by alias against the service code, ignoring case, and they carry over the
            // draft parameter value.
            if (resetSelections || PackagingExtraServices.Count == 0)
            {
                PackagingExtraServices.Clear();
                foreach (var option in packaging)
                {
                    var draft = draftExtras?.FirstOrDefault(e => string.Equals(e.Alias, option.Code, StringComparison.OrdinalIgnoreCase));
                    PackagingExtraServices.Add(new CreateOrderExtraServiceItem(
                        CloneServiceOption(option, draft is not null, draft?.ParameterValue),
                        SchedulePackagingCartRecalc));
                }
            }
            else
            {
                // Otherwise the existing items keep their selections and only take the new prices.
                // Items missing from the catalog stay in the list, and new codes are appended
                // unselected, sorted by name. Codes must be unique ignoring case, because
                // ToDictionary throws on a repeat.
                var byCode = packaging.ToDictionary(s => s.Code, StringComparer.OrdinalIgnoreCase);
                foreach (var item in PackagingExtraServices.ToList())
                {
                    if (byCode.TryGetValue(item.Code, out var fresh))
                    {
                        item.ApplyCatalogPrices(fresh);
                        byCode.Remove(item.Code);
                    }
                }

                foreach (var option in byCode.Values.OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    PackagingExtraServices.Add(new CreateOrderExtraServiceItem(
                        CloneServiceOption(option, selected: false, null),
                        SchedulePackagingCartRecalc));
                }
            }
        }
        finally
        {
            _packagingRecalcSuppress = false;
        }

        OnPropertyChanged(nameof(ShowPackagingExtraServices));
        RefreshFilteredPackagingExtras();
    }

    /// <summary>
    /// Copies a catalog option but sets Selected and ParameterValue from the arguments, so the
    /// catalog's own selection state never carries into the list.
    /// </summary>
    private static OrderAdditionalServiceOption CloneServiceOption(
        OrderAdditionalServiceOption option,
        bool selected,
        string? parameterValue) =>
        new()
        {
            Code = option.Code,
            Name = option.Name,
            Selected = selected,
            Required = option.Required,
            Price = option.Price,
            ParameterCode = option.ParameterCode,
            ParameterType = option.ParameterType,
            ParameterValue = parameterValue,
            GroupCodes = option.GroupCodes
        };

    private void ReplaceCartExtraLines(IReadOnlyList<OrderCalculationExtraLine> lines)
    {
        CartExtraLines.Clear();
        foreach (var line in lines)
        {
            // Falls back to the code when the name is blank. Each label reads as the name, a
            // middle dot, then the cost formatted as money.
            var label = string.IsNullOrWhiteSpace(line.Name) ? line.Code : line.Name;
            CartExtraLines.Add(new CreateOrderCartExtraLine
            {
                Label = $"{label} · {CreateOrderWizard.FormatMoneyRub(line.Cost)}"
            });
        }

        OnPropertyChanged(nameof(ShowCartExtraLines));
    }

    /// <summary>
    /// The code has to match. When no mode is stored, any mode of that code counts as selected.
    /// </summary>
    public bool IsQuoteSelected(OrderTariffQuoteOption option)
    {
        if (!string.Equals(SelectedEk5TariffCode, option.Code, StringComparison.Ordinal))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SelectedEk5TariffModeCode))
        {
            return true;
        }

        return string.Equals(SelectedEk5TariffModeCode, option.ModeCode, StringComparison.Ordinal);
    }

    /// <summary>
    /// A quote is blocked when any rule hides it. The two comparison rules check against
    /// alternatives filtered by IsQuoteBlockedExceptMagistral. Filtering with IsQuoteBlocked itself
    /// would make each check call itself again without end.
    /// </summary>
    public bool IsQuoteBlocked(OrderTariffQuoteOption option) =>
        IsQuoteBlockedExceptMagistral(option)
        || CreateOrderWizard.ShouldHideMagistralExpressQuote(option, GetMagistralExpressAlternatives(), ParsedChargeableWeightKg)
        || CreateOrderWizard.ShouldHideDominatedExpressWarehouseQuote(option, GetVisibleTariffAlternatives());

    private bool IsQuoteBlockedExceptMagistral(OrderTariffQuoteOption option) =>
        CreateOrderWizard.IsQuoteBlockedByAirRestriction(option, DangerousGoodsChoice, UnpackagedFood)
        || CreateOrderWizard.ShouldHidePosylochkaQuote(
            option,
            SelectedPackagePresetCode,
            EstimatedLengthCm,
            EstimatedWidthCm,
            EstimatedHeightCm,
            ParsedEstimatedWeightKg,
            SenderIsPrivatePerson,
            ReceiverIsPrivatePerson)
        || CreateOrderWizard.ShouldHidePostamatQuote(option);

    private IEnumerable<OrderTariffQuoteOption> GetMagistralExpressAlternatives() =>
        GetVisibleTariffAlternatives();

    private IEnumerable<OrderTariffQuoteOption> GetVisibleTariffAlternatives() =>
        _allLoadedTariffs.Where(q => !IsQuoteBlockedExceptMagistral(q));

    /// <summary>
    /// Null when the wizard cannot work out a chargeable weight from the entered weight and
    /// dimensions.
    /// </summary>
    public decimal? ParsedChargeableWeightKg =>
        CreateOrderWizard.TryGetChargeableWeightKg(
            ParsedEstimatedWeightKg,
            EstimatedLengthCm,
            EstimatedWidthCm,
            EstimatedHeightCm,
            out var w)
            ? w
            : null;

    public string PosylochkaFitBanner =>
        CreateOrderWizard.GetPosylochkaFitBanner(
            SelectedPackagePresetCode,
            EstimatedLengthCm,
            EstimatedWidthCm,
            EstimatedHeightCm,
            ParsedEstimatedWeightKg,
            SenderIsPrivatePerson,
            ReceiverIsPrivatePerson);

    /// <summary>
    /// Shown only on the TariffOffer step and only when the wizard produced a non-blank text.
    /// </summary>
    public bool ShowPosylochkaFitBanner =>
        Phase == CreateOrderPhase.TariffOffer && !string.IsNullOrWhiteSpace(PosylochkaFitBanner);

    /// <summary>
    /// Outside the TariffOffer step it returns empty, so the banner below is hidden on every other
    /// step.
    /// </summary>
    public string MagistralExpressHiddenBanner
    {
        get
        {
            if (Phase != CreateOrderPhase.TariffOffer)
            {
                return string.Empty;
            }

            return CreateOrderWizard.GetMagistralExpressHiddenBanner(
                _allLoadedTariffs,
                IsQuoteBlockedExceptMagistral,
                ParsedChargeableWeightKg);
        }
    }

    public bool ShowMagistralExpressHiddenBanner =>
        !string.IsNullOrWhiteSpace(MagistralExpressHiddenBanner);
}
