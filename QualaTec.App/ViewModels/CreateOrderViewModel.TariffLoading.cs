/*
 * Loads the delivery tariffs available for the entered route, weight and dimensions, and prices
 * individual tariffs through the order calculation service. LoadTariffsAsync snapshots and clears
 * the current selection, fetches and filters the tariff list, and tries to restore the earlier
 * choice. It then starts LoadOfferSpeakCostsAsync without awaiting it, to price a few tariffs for
 * the manager offer script. RecalculateAsync prices the selected tariff, with or without the
 * user's extra services, and writes the approximate and final price. Each path has its own
 * cancellation source, so a newer run cancels an older one, and late results are dropped.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using QualaTec.App.Services;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualaTec.App.ViewModels;
public partial class CreateOrderViewModel : ObservableObject
{
    /// <summary>
    /// When includeUserExtras is false this owns its cancellation through _insuranceCalcCts,
    /// cancels any packaging recalculation, clears the insurance quote and resets extra selections.
    /// When it is true it runs under the caller's token and sends the selected extra services.
    /// </summary>
    private async Task RecalculateAsync(bool includeUserExtras, CancellationToken externalCt, OrderTariffQuoteOption option)
    {
        // Without both cities and a parsed weight nothing is requested and the loading flags are
        // left untouched.
        if (string.IsNullOrWhiteSpace(SenderCityUuid) ||
            string.IsNullOrWhiteSpace(ReceiverCityUuid) ||
            ParsedEstimatedWeightKg is null)
        {
            return;
        }

        if (!includeUserExtras)
        {
            _packagingRecalcCts?.Cancel();
            _insuranceCalcCts?.Cancel();
            _insuranceCalcCts = new CancellationTokenSource();
        }

        // On the false path the source was created just above, which is what the null-forgiving
        // operator relies on.
        var ct = includeUserExtras ? externalCt : _insuranceCalcCts!.Token;
        var tariffCode = option.Code;
        IsLoadingInsuranceQuote = true;
        InsuranceQuoteFailed = false;
        if (!includeUserExtras)
        {
            TariffInsuranceQuote = null;
        }

        try
        {
            // Commas become dots before an invariant parse, so "12,5" gives 12.5. A failed parse
            // leaves 0, and zero or negative sizes are sent as 0.
            _ = decimal.TryParse(EstimatedLengthCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var lenCm);
            _ = decimal.TryParse(EstimatedWidthCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var w);
            _ = decimal.TryParse(EstimatedHeightCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var h);

            var declaredForRequest = ResolveDeclaredCostForRequest(clampToFloor: true);

            var calc = await _orderCalculation.CalculateAsync(
                new OrderCalculationRequest
                {
                    SenderCityUuid = SenderCityUuid!,
                    SenderOfficeUuid = SenderOfficeUuid,
                    ReceiverCityUuid = ReceiverCityUuid!,
                    TariffTypeCode = tariffCode,
                    CalcMode = CreateOrderWizard.ResolveCalculationCalcMode(option),
                    WeightKg = ParsedEstimatedWeightKg.Value,
                    LengthCm = lenCm > 0 ? lenCm : 0,
                    WidthCm = w > 0 ? w : 0,
                    HeightCm = h > 0 ? h : 0,
                    DeclaredCost = declaredForRequest,
                    AdditionalServiceAliases = CreateOrderWizard.GetTariffAdditionalServiceAliases(DangerousGoodsChoice),
                    AdditionalServices = includeUserExtras ? BuildSelectedExtraServicePayload() : []
                },
                ct).ConfigureAwait(true);

            // The user may have switched tariffs while the request ran. A response for any other
            // code, or a cancelled one, is dropped so it cannot overwrite the newer selection.
            if (ct.IsCancellationRequested ||
                !string.Equals(SelectedEk5TariffCode, tariffCode, StringComparison.Ordinal))
            {
                return;
            }

            // A base recalculation without user extras also resets the extra-service selections.
            ApplyCalculationResult(calc, resetExtraSelections: !includeUserExtras);

            // The total includes the extra lines and is shown with at most two decimals, e.g.
            // 1234.50 becomes "1234.5" and 1200 becomes "1200".
            var speak = CreateOrderWizard.SpeakTotal(SelectedDeliveryCost, calc.Insurance, calc.MandatoryBox, calc.TotalCost, calc.ExtraLines);
            ApproximatePrice = speak.ToString("0.##", CultureInfo.InvariantCulture);
            SyncFinalPriceFromSpeakTotal();

            // The same total also updates this tariff's entry in the offer script, but only when
            // the tariff is in the loaded list and the total is positive.
            var managerOption = _allLoadedTariffs.FirstOrDefault(q =>
                string.Equals(q.Code, tariffCode, StringComparison.Ordinal));
            if (managerOption is not null && speak > 0)
            {
                _offerSpeakCosts[CreateOrderWizard.TariffOfferKey(managerOption)] = speak;
                RefreshManagerOfferScript();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // Authorization failures use the same stale check, then mark the quote as failed and
            // ask for session recovery.
            if (ct.IsCancellationRequested ||
                !string.Equals(SelectedEk5TariffCode, tariffCode, StringComparison.Ordinal))
            {
                return;
            }

            InsuranceQuoteFailed = true;
            TariffInsuranceQuote = null;
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception)
        {
            // Any other failure marks the quote as failed without a message, unless the run is
            // stale.
            if (ct.IsCancellationRequested ||
                !string.Equals(SelectedEk5TariffCode, tariffCode, StringComparison.Ordinal))
            {
                return;
            }

            InsuranceQuoteFailed = true;
            TariffInsuranceQuote = null;
        }
        finally
        {
            // Only the current run clears the loading flag. A cancelled run leaves it set for the
            // newer run, which clears it when it finishes.
            if (!ct.IsCancellationRequested &&
                string.Equals(SelectedEk5TariffCode, tariffCode, StringComparison.Ordinal))
            {
                IsLoadingInsuranceQuote = false;
            }
        }
    }

    /// <summary>
    /// Reloads the tariff list from scratch. A call while another load is running cancels the older
    /// load.
    /// </summary>
    private async Task LoadTariffsAsync()
    {
        _tariffLoadCts?.Cancel();
        _tariffLoadCts = new CancellationTokenSource();
        var ct = _tariffLoadCts.Token;
        // The previous selection and prices are kept so they can be restored after the reload or
        // on an early exit.
        var prevTariffCode = SelectedEk5TariffCode;
        var prevTariffMode = SelectedEk5TariffModeCode;
        var prevTariffName = SelectedEk5TariffName;
        var prevTariffChoice = SelectedTariff;
        var prevApprox = ApproximatePrice;
        var prevCost = SelectedDeliveryCost;

        // Everything shown for the old list is cleared first, so no stale price stays on screen
        // while the fetch runs.
        _allLoadedTariffs = [];
        AvailableTariffs.Clear();
        SelectedEk5TariffCode = null;
        SelectedEk5TariffModeCode = null;
        SelectedEk5TariffName = string.Empty;
        SelectedTariff = default;
        ApproximatePrice = string.Empty;
        SelectedDeliveryCost = 0;
        ClearInsuranceQuoteState();
        // Background offer pricing belongs to the old list, so it is cancelled and its costs are
        // discarded.
        _offerSpeakCts?.Cancel();
        _offerSpeakCosts.Clear();
        ClearAirSpeedAdvantage();
        // A newer load cancels this one before it captures the selection, so the cancellation puts
        // the selection back first and the newer load restores it against its own list.
        using var restoreOnCancel = ct.Register(() => ReapplyPendingTariffSelection(
            prevTariffCode, prevTariffMode, prevTariffName, prevTariffChoice, prevApprox, prevCost));

        IsLoadingTariffs = true;
        try
        {
            await EnsureSenderContextAsync().ConfigureAwait(true);
            if (ct.IsCancellationRequested)
            {
                // A load cancelled during the sender-context step puts the snapshot back and
                // stops.
                ReapplyPendingTariffSelection(
                    prevTariffCode,
                    prevTariffMode,
                    prevTariffName,
                    prevTariffChoice,
                    prevApprox,
                    prevCost);
                return;
            }

            if (string.IsNullOrWhiteSpace(SenderCityUuid) ||
                string.IsNullOrWhiteSpace(ReceiverCityUuid) ||
                ParsedEstimatedWeightKg is null)
            {
                // The session-expired text is chosen only when the sender city is missing and the
                // office label contains "Сессия". Otherwise the message asks for cities and
                // weight.
                StatusMessage = string.IsNullOrWhiteSpace(SenderCityUuid) &&
                               SenderOfficeLabel.Contains("Сессия", StringComparison.Ordinal)
                    ? "Сессия истекла — войдите снова, чтобы посчитать тариф"
                    : "Не хватает данных для расчёта тарифа (города и вес).";
                OnPropertyChanged(nameof(FilteredTariffsCountLabel));
                // Nothing new was loaded, so the previous selection is put back as it was.
                ReapplyPendingTariffSelection(
                    prevTariffCode,
                    prevTariffMode,
                    prevTariffName,
                    prevTariffChoice,
                    prevApprox,
                    prevCost);
                return;
            }

            OnPropertyChanged(nameof(RouteSummaryLine));
            _ = decimal.TryParse(EstimatedLengthCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var lenCm);
            _ = decimal.TryParse(EstimatedWidthCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var w);
            _ = decimal.TryParse(EstimatedHeightCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var h);

            var tariffs = await _tariffQuotes.GetAvailableTariffsAsync(
                new OrderTariffQuoteRequest
                {
                    SenderCityUuid = SenderCityUuid!,
                    SenderOfficeUuid = SenderOfficeUuid,
                    ReceiverCityUuid = ReceiverCityUuid!,
                    WeightKg = ParsedEstimatedWeightKg.Value,
                    LengthCm = lenCm > 0 ? lenCm : 0,
                    WidthCm = w > 0 ? w : 0,
                    HeightCm = h > 0 ? h : 0,
                    AdditionalServiceAliases = CreateOrderWizard.GetTariffAdditionalServiceAliases(DangerousGoodsChoice),
                    SenderIsPrivatePerson = SenderIsPrivatePerson,
                    ReceiverIsPrivatePerson = ReceiverIsPrivatePerson
                },
                ct).ConfigureAwait(true);
            // A load cancelled after the fetch returns without touching the list. The registered
            // callback has already restored the snapshot for the newer load.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // The result is copied into a fresh list owned by this view model.
            _allLoadedTariffs = [.. tariffs];
            RefreshAirSpeedAdvantage();
            ApplyTariffFilter();

            // Insurance is reloaded for the restored tariff when a draft needs its extras
            // recalculated, or when the wizard is in one of the three phases that show tariff
            // prices.
            TryRestoreSelectedTariffAfterLoad(
                prevTariffCode,
                prevTariffMode,
                prevTariffName,
                prevTariffChoice,
                prevApprox,
                prevCost,
                reloadInsurance: _pendingDraftNeedsExtrasRecalc ||
                                   Phase is CreateOrderPhase.TariffOffer or CreateOrderPhase.PackagingCalc or
                                       CreateOrderPhase.ConfirmMeasuresInsurance);

            // Runs unawaited on the load token, so the next tariff load stops it. This method
            // catches its own exceptions.
            LoadOfferSpeakCostsAsync(ct);

            var needsDanger = CreateOrderWizard.NeedsDangerCargoSurcharge(DangerousGoodsChoice);
            // Precedence of the status text: no tariffs, then the dangerous-goods note, then the
            // air-speed note, then a plain count.
            StatusMessage = _allLoadedTariffs.Count == 0
                ? "Не удалось получить цены для этого направления — проверьте город и вес"
                : needsDanger
                    ? $"Найдено вариантов: {_allLoadedTariffs.Count} · с «Опасный груз» (батарея/повербанк)"
                    : ShowAirSpeedAdvantage
                        ? $"Найдено вариантов: {_allLoadedTariffs.Count} · самолёт быстрее, чем по земле"
                        : $"Найдено вариантов: {_allLoadedTariffs.Count}";
        }
        catch (OperationCanceledException)
        {
        }
        catch (UnauthorizedAccessException)
        {
            // An expired session shows a message and asks for recovery. Other errors show the
            // exception message.
            StatusMessage = "Сессия истекла — расчёт тарифа недоступен";
            _sessionRecovery.RequestRecovery();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Расчёт тарифа недоступен: {ex.Message}";
        }
        finally
        {
            // Same rule as in RecalculateAsync: a cancelled load leaves the flag and the count
            // label to the newer load.
            if (!ct.IsCancellationRequested)
            {
                IsLoadingTariffs = false;
                OnPropertyChanged(nameof(FilteredTariffsCountLabel));
            }
        }
    }

    /// <summary>
    /// Fills _offerSpeakCosts with a spoken total per tariff, then refreshes the manager offer
    /// script.
    /// </summary>
    private async Task LoadOfferSpeakCostsAsync(CancellationToken ct)
    {
        _offerSpeakCts?.Cancel();
        // Linked to the caller's token, so either a new tariff load or another call to this method
        // stops the loop.
        _offerSpeakCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var offerCt = _offerSpeakCts.Token;
        _offerSpeakCosts.Clear();
        // The script is refreshed once with empty costs, so it never shows prices from an earlier
        // list.
        RefreshManagerOfferScript();

        // Blocked quotes are never priced or offered.
        var managerOffers = _allLoadedTariffs
            .Where(q => !IsQuoteBlocked(q))
            .ToList();
        if (managerOffers.Count == 0 ||
            string.IsNullOrWhiteSpace(SenderCityUuid) ||
            string.IsNullOrWhiteSpace(ReceiverCityUuid) ||
            ParsedEstimatedWeightKg is null)
        {
            return;
        }

        _ = decimal.TryParse(EstimatedLengthCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var lenCm);
        _ = decimal.TryParse(EstimatedWidthCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var w);
        _ = decimal.TryParse(EstimatedHeightCm.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var h);

        // At most the first six unblocked tariffs are priced, one request at a time, in list
        // order.
        foreach (var option in managerOffers.Take(6))
        {
            if (offerCt.IsCancellationRequested)
            {
                return;
            }

            var key = CreateOrderWizard.TariffOfferKey(option);
            // A key already present is skipped. This happens when two options share a key, or when
            // RecalculateAsync stored a total for the selected tariff in the meantime.
            if (_offerSpeakCosts.ContainsKey(key))
            {
                continue;
            }

            // Failures other than cancellation or authorization are swallowed, so that tariff gets
            // no entry and the loop moves on.
            try
            {
                var calc = await _orderCalculation.CalculateAsync(
                    new OrderCalculationRequest
                    {
                        SenderCityUuid = SenderCityUuid!,
                        SenderOfficeUuid = SenderOfficeUuid,
                        ReceiverCityUuid = ReceiverCityUuid!,
                        TariffTypeCode = option.Code,
                        CalcMode = CreateOrderWizard.ResolveCalculationCalcMode(option),
                        WeightKg = ParsedEstimatedWeightKg.Value,
                        LengthCm = lenCm > 0 ? lenCm : 0,
                        WidthCm = w > 0 ? w : 0,
                        HeightCm = h > 0 ? h : 0,
                        AdditionalServiceAliases = CreateOrderWizard.GetTariffAdditionalServiceAliases(DangerousGoodsChoice)
                    },
                    offerCt).ConfigureAwait(true);

                if (offerCt.IsCancellationRequested)
                {
                    return;
                }

                // The quoted option cost is used when the calculation gives no positive delivery
                // cost. For example, a null DeliveryCost with option.Cost 500 passes 500 to
                // SpeakTotal.
                var delivery = calc.DeliveryCost is > 0 ? calc.DeliveryCost.Value : option.Cost;
                var speak = CreateOrderWizard.SpeakTotal(
                    delivery,
                    calc.Insurance,
                    calc.MandatoryBox,
                    calc.TotalCost);
                // A non-positive total falls back to the option's quoted cost.
                _offerSpeakCosts[key] = speak > 0 ? speak : option.Cost;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (UnauthorizedAccessException)
            {
                // An expired session stops the whole loop and asks for recovery.
                _sessionRecovery.RequestRecovery();
                return;
            }
            catch
            {
            }
        }

        // The final refresh is skipped when cancelled, because a newer run now owns the script.
        if (!offerCt.IsCancellationRequested)
        {
            RefreshManagerOfferScript();
        }
    }
}
