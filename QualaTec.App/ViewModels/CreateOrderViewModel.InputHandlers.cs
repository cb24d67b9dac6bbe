/*
 * Handles property-change hooks for the order-creation view model's observable properties, turning
 * edits into refreshes, searches and re-checks of GoNextCommand. Weight, dimension and preset
 * edits refresh the filter and packaging measures. Phone edits compare extracted national digits
 * with a cached copy, so the party search resets only when the digits differ. City and
 * pickup-office text starts searches unless the matching suppress flag is set, and drops a
 * selection the text no longer matches.
 */
using QualaTec.Core.Orders;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace QualaTec.App.ViewModels;

public partial class CreateOrderViewModel : ObservableObject
{
    partial void OnEstimatedWeightKgChanged(string value)
    {
        // Weight is the only measure here that also clears an unavailable tariff selection; the
        // dimension and preset handlers skip this step.
        ClearUnavailableTariffSelection();
        RefreshPosylochkaFilterIfNeeded();
        NotifyPackagingMeasureChanged();
    }

    partial void OnEstimatedLengthCmChanged(string value)
    {
        RefreshPosylochkaFilterIfNeeded();
        NotifyPackagingMeasureChanged();
    }

    partial void OnEstimatedWidthCmChanged(string value)
    {
        RefreshPosylochkaFilterIfNeeded();
        NotifyPackagingMeasureChanged();
    }

    partial void OnEstimatedHeightCmChanged(string value)
    {
        RefreshPosylochkaFilterIfNeeded();
        NotifyPackagingMeasureChanged();
    }

    partial void OnSelectedPackagePresetCodeChanged(string value)
    {
        RefreshPosylochkaFilterIfNeeded();
        NotifyPackagingMeasureChanged();
    }

    partial void OnDeclaredCostTextChanged(string value)
    {
        // Declared cost feeds the packaging cart, so it schedules a recalculation instead of
        // refreshing the filter.
        SchedulePackagingCartRecalc();
        NotifyCreateFailUi();
    }

    /// <summary>
    /// These flags and the price affect whether GoNextCommand can run, so its enabled state is
    /// re-queried.
    /// </summary>
    partial void OnBrandedPackagingOfferedChanged(bool value) => GoNextCommand.NotifyCanExecuteChanged();

    partial void OnExactMeasuresEnteredChanged(bool value) => GoNextCommand.NotifyCanExecuteChanged();

    partial void OnFinalPriceChanged(string value) => GoNextCommand.NotifyCanExecuteChanged();

    partial void OnPartySenderPhoneChanged(string value)
    {
        // Returning here also leaves the cached digits unchanged.
        if (_suppressPartyPhoneReset)
        {
            return;
        }

        var digits = RussianPhoneInput.ExtractNationalDigits(value);
        // An edit that only changes formatting extracts the same digits and stops here, so the
        // party search survives it.
        if (string.Equals(digits, _partySenderPhoneDigits, StringComparison.Ordinal))
        {
            return;
        }

        _partySenderPhoneDigits = digits;
        InvalidateSenderPartySearch();
    }

    partial void OnPartyReceiverPhoneChanged(string value)
    {
        if (_suppressPartyPhoneReset)
        {
            return;
        }

        var digits = RussianPhoneInput.ExtractNationalDigits(value);
        if (string.Equals(digits, _partyReceiverPhoneDigits, StringComparison.Ordinal))
        {
            return;
        }

        _partyReceiverPhoneDigits = digits;
        InvalidateReceiverPartySearch();
    }

    partial void OnFinalizePickupOfficeQueryChanged(string value)
    {
        if (_suppressPickupOfficeQuerySearch)
        {
            return;
        }

        if (Phase != CreateOrderPhase.FinalizeSummary)
        {
            return;
        }

        // Typing after an office was chosen drops the choice but keeps the typed text, because
        // clearQuery is false.
        if (!string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid))
        {
            ClearPickupOfficeSelection(clearQuery: false);
        }

        SearchPickupOfficeAsync(autoOnEnter: false);
    }

    partial void OnReceiverCityQueryChanged(string value)
    {
        if (_suppressCityQuerySearch)
        {
            return;
        }

        // For example, with "Moscow" selected, typing "Mosco" clears the city id and name, then
        // falls through to a new search.
        if (!string.IsNullOrEmpty(ReceiverCityUuid) &&
            !string.Equals(value, ReceiverCityName, StringComparison.Ordinal))
        {
            ReceiverCityUuid = null;
            ReceiverCityName = string.Empty;
            GoNextCommand.NotifyCanExecuteChanged();
        }

        // Text equal to the selected city's name hides the suggestions and skips the search.
        if (!string.IsNullOrEmpty(ReceiverCityUuid) &&
            string.Equals(value, ReceiverCityName, StringComparison.Ordinal))
        {
            CitySuggestions.Clear();
            ShowCitySuggestionList = false;
            IsCitySearching = false;
            return;
        }

        SearchReceiverCitiesAsync(value);
    }

    partial void OnTariffListFilterChanged(CreateOrderTariffListFilter value) => ApplyTariffFilter();

    partial void OnPackagingExtraSearchQueryChanged(string value) => RefreshFilteredPackagingExtras();

    private bool IsQuoteSelectable(OrderTariffQuoteOption q) => !IsQuoteBlocked(q);
}
