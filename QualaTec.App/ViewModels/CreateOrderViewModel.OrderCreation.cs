/*
 * Validates the order wizard's state and submits an order-creation request. It also creates a new
 * individual receiver contragent from the typed name and phone. CreateOrderAsync runs its checks
 * in a fixed order, stopping at the first failure with a StatusMessage. It then assembles extra
 * services, declared cost and a fingerprint of the request before calling the order service.
 * Failures record that fingerprint through BlockCreateRetry, and IsSameCreateFailBlocked can then
 * stop a resubmission. CreateReceiverContragentAsync fills PartyReceiverContragentId, which the
 * receiver readiness check in CreateOrderAsync reads.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.Logging;
using QualaTec.App.Services;
using System.Net.Http;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QualaTec.Core.Auth;
using QualaTec.Core.Orders;

namespace QualaTec.App.ViewModels;

/// <summary>Сводка создания заказа: тариф, ПВЗ получателя после выбора карточки, маршрут, вес и доп. услуги из калькулятора ЭК5.</summary>
public partial class CreateOrderViewModel : ObservableObject
{
    private async Task CreateOrderAsync()
    {
        // Re-entry guard: IsCreatingOrder is set just before the network call and cleared in the
        // finally block, so a second invocation during a request returns at once.
        if (IsCreatingOrder)
            return;

        // Runs before every check, so the checks and fallbacks below see whatever state it
        // updates.
        SyncClientContactFromSenderParty();
        // The property pattern binds the nullable parsed weight to weightNonNull; a null weight
        // fails the same way as a missing tariff, city or office.
        if (string.IsNullOrWhiteSpace(SelectedEk5TariffCode)
            || string.IsNullOrWhiteSpace(SenderCityUuid)
            || string.IsNullOrWhiteSpace(SenderOfficeUuid)
            || string.IsNullOrWhiteSpace(ReceiverCityUuid)
            || ParsedEstimatedWeightKg is not { } weightNonNull)
        {
            StatusMessage = "Не хватает тарифа, городов, офиса или веса";
            return;
        }

        // The parsed dimensions feed both the fingerprint and the request, so they are parsed once
        // here.
        if (!CreateOrderWizard.TryParsePackageDimensionsCm(
                EstimatedLengthCm,
                EstimatedWidthCm,
                EstimatedHeightCm,
                out var packageLength,
                out var packageWidth,
                out var packageHeight))
        {
            StatusMessage = "Укажите размер (длина × ширина × высота)";
            return;
        }

        if (!CreateOrderWizard.HasPackageDescription(PackageDescription))
        {
            StatusMessage = "Укажите, что к отправке (описание вложения)";
            return;
        }

        // Only the sender name falls back to ClientContactName when the party field is blank; the
        // receiver name has no fallback.
        var senderFullNameTrimmed = string.IsNullOrWhiteSpace(PartySenderFullName)
            ? ClientContactName.Trim()
            : PartySenderFullName.Trim();
        var receiverFullNameTrimmed = PartyReceiverFullName.Trim();
        if (string.IsNullOrWhiteSpace(senderFullNameTrimmed) ||
            string.IsNullOrWhiteSpace(receiverFullNameTrimmed))
        {
            StatusMessage = "Нужны ФИО отправителя и получателя";
            return;
        }

        if (!CreateOrderWizard.IsSenderPartyReadyForCreate(
                PartySenderPhone,
                PartySenderResolvedFromSearch,
                PartySenderContragentId))
        {
            StatusMessage = "ЭК5 требует id отправителя (плательщика): найдите по телефону и выберите из списка";
            return;
        }

        if (!CreateOrderWizard.IsReceiverPartyReadyForCreate(
                PartyReceiverPhone,
                PartyReceiverResolvedFromSearch,
                PartyReceiverContragentId))
        {
            StatusMessage = "Выберите получателя из поиска или создайте нового по ФИО — без id заказ в ЭК5 не создаётся";
            return;
        }

        // Door delivery is chosen if either the selected quote reports IsToDoor or the tariff
        // choice is one of the two to-door options.
        var receiverToDoor = FindSelectedTariffQuote()?.IsToDoor == true
            || SelectedTariff == CreateOrderTariffChoice.ExpressToDoor
            || SelectedTariff == CreateOrderTariffChoice.EconomyToDoor;
        // A pickup office is demanded only for office delivery; door delivery skips this check.
        if (!receiverToDoor && string.IsNullOrWhiteSpace(FinalizePickupOfficeUuid))
        {
            StatusMessage = "Выберите пункт выдачи из списка (кнопка «Найти»)";
            return;
        }

        // The note always starts with "cp" and is joined with ". ". For example, with code "12"
        // and name "Lenina" it becomes "cp. ПВЗ получателя: 12 Lenina".
        var noteParts = new List<string> { "cp" };
        if (!receiverToDoor)
        {
            // Blank parts are dropped and the rest trimmed, so a code-only office still yields a
            // line, and with both blank no pickup text is added.
            var pickupLine = string.Join(
                " ",
                new[]
                {
                    FinalizePickupOfficeCode,
                    FinalizePickupOfficeName
                }.Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim()));
            if (!string.IsNullOrWhiteSpace(pickupLine))
                noteParts.Add($"ПВЗ получателя: {pickupLine}");
        }

        if (!string.IsNullOrWhiteSpace(ConsultationCloseReason))
            noteParts.Add(ConsultationCloseReason.Trim());

        // ToList gives a new list, so the additions below do not change the source payload.
        var extras = BuildSelectedExtraServicePayload().ToList();
        // The dangerCargo alias is added at most once; the case-insensitive check skips it when
        // the user already selected it.
        if (DangerousGoodsChoice == CreateOrderDangerousGoodsChoice.AllowedClass9
            && extras.All(e => !string.Equals(e.Alias, "dangerCargo", StringComparison.OrdinalIgnoreCase)))
        {
            extras.Add(new OrderAdditionalServiceSelection { Alias = "dangerCargo" });
        }

        // The tariff's mandatory box code is appended unless the same code, ignoring case, is
        // already among the extras.
        if (TariffMandatoryBox is { } mandatoryBox && extras.All(
                e => !string.Equals(e.Alias, mandatoryBox.Code, StringComparison.OrdinalIgnoreCase)))
        {
            extras.Add(new OrderAdditionalServiceSelection { Alias = mandatoryBox.Code });
        }

        // A positive insurance minimum overrides both the resolved cost and the visible text when
        // the typed value is missing or lower. For example, with minimum 3000 and typed 1000,
        // DeclaredCostText becomes "3000" and 3000 is sent.
        var resolvedDeclaredCost = ResolveDeclaredCostForRequest(clampToFloor: true);
        var manualDeclaredCost = TryParseDeclaredCost();
        if (TariffInsuranceQuote is { MinDeclaredCost: > 0m } insuranceQuote &&
            (manualDeclaredCost is null || manualDeclaredCost < insuranceQuote.MinDeclaredCost))
        {
            DeclaredCostText = insuranceQuote.MinDeclaredCost.ToString("0.##", CultureInfo.InvariantCulture);
            resolvedDeclaredCost = insuranceQuote.MinDeclaredCost;
        }

        // Built before the block check and passed to BlockCreateRetry on every failure path that
        // records a block.
        var fingerprint = BuildCreateFingerprint(
            SelectedEk5TariffCode,
            weightNonNull,
            packageLength,
            packageWidth,
            packageHeight,
            resolvedDeclaredCost,
            receiverToDoor,
            FinalizePickupOfficeUuid,
            FinalizeDoorAddress,
            PartySenderContragentId,
            PartyReceiverContragentId,
            extras);
        // When blocked, no request is sent; the stored reason is shown, or a default when none was
        // kept.
        if (IsSameCreateFailBlocked)
        {
            var reason = string.IsNullOrWhiteSpace(_blockedCreateMessage)
                ? "ЭК5 уже отклонил этот вариант."
                : _blockedCreateMessage.Trim()!;
            StatusMessage = reason;
            ShowCreateOrderFailDialog(reason + "\n\nИзмените тариф, вес или размер — повтор с теми же данными не отправляем.");
            return;
        }

        // Door address and pickup office are mutually exclusive by receiverToDoor. The sender
        // phone falls back to ClientPhone when the party phone is blank.
        var request = new OrderCreateRequest
        {
            TariffTypeCode = SelectedEk5TariffCode,
            SenderCityUuid = SenderCityUuid,
            SenderOfficeUuid = SenderOfficeUuid,
            ReceiverCityUuid = ReceiverCityUuid,
            SenderContragentId = PartySenderContragentId,
            SenderName = senderFullNameTrimmed,
            SenderPhoneDigits = string.IsNullOrWhiteSpace(PartySenderPhone) ? ClientPhone : PartySenderPhone,
            SenderPassportSeries = PartySenderPassportSeries,
            SenderPassportNumber = PartySenderPassportNumber,
            ReceiverContragentId = PartyReceiverContragentId,
            ReceiverName = receiverFullNameTrimmed,
            ReceiverPhoneDigits = PartyReceiverPhone,
            ReceiverToDoor = receiverToDoor,
            ReceiverDoorAddress = receiverToDoor ? FinalizeDoorAddress : null,
            ReceiverOfficeUuid = receiverToDoor ? null : FinalizePickupOfficeUuid,
            Note = string.Join(". ", noteParts),
            PayerKind = _payerKind,
            PayerContractId = null,
            WeightKg = weightNonNull,
            LengthCm = packageLength,
            WidthCm = packageWidth,
            HeightCm = packageHeight,
            PackageDescription = CreateOrderWizard.NormalizePackageDescription(PackageDescription),
            DeclaredCost = resolvedDeclaredCost,
            AdditionalServices = extras
        };

        // Any earlier request's token is cancelled before a fresh source is made. A cancelled
        // request then returns after the await without touching status or state.
        _createOrderCts?.Cancel();
        _createOrderCts = new CancellationTokenSource();
        var ct = _createOrderCts.Token;

        IsCreatingOrder = true;
        StatusMessage = "Создаём отправку…";
        try
        {
            var result = await _orderCreate.CreateAsync(request, ct);
            if (ct.IsCancellationRequested)
                return;

            // Success needs both the flag and a non-blank order number; otherwise the service
            // message, or a default, is shown and this exact variant is blocked.
            if (!result.Success || string.IsNullOrWhiteSpace(result.OrderNumber))
            {
                var failDetail = result.Message ?? "Не удалось создать отправку";
                BlockCreateRetry(fingerprint, failDetail);
                StatusMessage = failDetail;
                ShowCreateOrderFailDialog(failDetail);
                return;
            }

            // A successful create lifts any earlier block so later orders are not refused.
            ClearCreateFailBlock();

            await RecordPopularPackageDescriptionAsync(request.PackageDescription);
            // A failure to save the checklist PDF is swallowed so it cannot undo or hide a created
            // order.
            try
            {
                CreateOrderChecklistStore.SavePdf(CreateSnapshot(CreateOrderWizardOutcome.CreateOrder));
            }
            catch
            {
                /* папка / права, не блокирует */
            }

            // The draft is cleared and _draftInitialized reset, then the shell badge is refreshed
            // to match.
            await ClearDraftAsync();
            _draftInitialized = false;
            await _shell.RefreshCreateOrderDraftBadgeAsync();
            StatusMessage = $"Заказ {result.OrderNumber} создан — открываем…";
            // Restart runs whether or not the card opened; the fallback message is set afterwards
            // so Restart cannot overwrite it.
            var opened = await OpenCreatedOrderAsync(result.OrderNumber);
            Restart();
            if (!opened)
                StatusMessage =
                    $"Заказ {result.OrderNumber} создан, но карточку не удалось открыть — найдите по номеру на вкладке «Выдача»";
        }
        catch (UnauthorizedAccessException)
        {
            // No block is recorded here, so the same data can be resubmitted after signing in
            // again.
            _sessionRecovery.RequestRecovery();
            StatusMessage = "Сессия истекла — войдите снова и повторите создание";
            ShowCreateOrderFailDialog(StatusMessage);
        }
        catch (ArgumentException ex)
        {
            // Argument errors are blocked and shown with the raw message, unlike the generic
            // branch, which adds a prefix.
            BlockCreateRetry(fingerprint, ex.Message);
            StatusMessage = ex.Message;
            ShowCreateOrderFailDialog(ex.Message);
        }
        catch (Exception ex)
        {
            var failDetail = $"Ошибка создания: {ex.Message}";
            BlockCreateRetry(fingerprint, failDetail);
            StatusMessage = failDetail;
            ShowCreateOrderFailDialog(failDetail);
        }
        finally
        {
            IsCreatingOrder = false;
        }
    }

    /// <summary>
    /// Usable only while CanCreateReceiverContragent allows it; the checks below repeat the input
    /// rules with specific messages.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCreateReceiverContragent))]
    private async Task CreateReceiverContragentAsync()
    {
        // The full name must split into at least surname and first name; the split result is
        // reused when formatting the name below.
        if (!RussianPersonName.TrySplit(PartyReceiverFullName, out var name))
        {
            StatusMessage = "Введите ФИО получателя: фамилия и имя (отчество по желанию)";
            return;
        }

        if (!CreateOrderWizard.HasUsablePhone(PartyReceiverPhone))
        {
            StatusMessage = "Укажите полный телефон получателя";
            return;
        }

        if (string.IsNullOrWhiteSpace(ReceiverCityUuid))
        {
            StatusMessage = "Сначала выберите город получателя на шаге «Куда»";
            return;
        }

        // The city code may need a lookup, so it is re-checked after the await instead of trusted.
        await EnsureReceiverCityEk4CodeAsync();
        if (string.IsNullOrWhiteSpace(ReceiverCityEk4Code))
        {
            StatusMessage = "Не удалось определить код города получателя — выберите город снова";
            return;
        }

        // Search and create commands are re-evaluated so their CanExecute sees the busy flag; the
        // finally block repeats this after the flag is cleared.
        IsCreatingContragent = true;
        SearchSenderPartyCommand.NotifyCanExecuteChanged();
        SearchReceiverPartyCommand.NotifyCanExecuteChanged();
        CreateReceiverContragentCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(PartyReceiverSearchHint));
        try
        {
            // Only national digits are sent, extracted from whatever phone format was typed.
            var phoneDigits = RussianPhoneInput.ExtractNationalDigits(PartyReceiverPhone);
            var created = await _contragentCreate.CreateIndividualAsync(
                new CreateIndividualContragentRequest
                {
                    Name = RussianPersonName.FormatFullName(name),
                    PhoneNationalDigits = phoneDigits,
                    CityEk4Code = ReceiverCityEk4Code,
                    CityName = ReceiverCityName
                });
            // The suppress flag covers only these assignments; the inner finally clears it even if
            // one of them throws.
            _suppressPartyPhoneReset = true;
            try
            {
                PartyReceiverContragentId = created.ContragentId;
                PartyReceiverFullName = RussianPersonName.FormatFullName(name);
                PartyReceiverResolvedFromSearch = true;
                PartyReceiverSearchDone = true;
                // Suggestions are cleared and the visibility properties raised so the view
                // switches from the list and create form to the found card.
                ReceiverContragentSuggestions.Clear();
                OnPropertyChanged(nameof(ShowReceiverContragentSuggestions));
                OnPropertyChanged(nameof(ShowReceiverCreateForm));
                OnPropertyChanged(nameof(ShowReceiverFoundCard));
            }
            finally
            {
                _suppressPartyPhoneReset = false;
            }

            StatusMessage = "Получатель создан в базе СДЭК — можно дальше";
            // GoNext is re-evaluated because the receiver now has a contragent id.
            GoNextCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PartyReceiverSearchHint));
        }
        catch (UnauthorizedAccessException)
        {
            StatusMessage = "Сессия истекла — войдите снова, чтобы создать клиента";
            _sessionRecovery.RequestRecovery();
        }
        catch (ArgumentException ex)
        {
            // Service messages are cut to 160 characters to fit the status line.
            StatusMessage = TruncateStatus(ex.Message, 160);
        }
        catch (Exception ex)
        {
            // An exception with a blank message gets a hint to check the name and phone instead of
            // an empty status.
            StatusMessage = string.IsNullOrWhiteSpace(ex.Message)
                ? "Не удалось создать получателя в ЭК5 — проверьте ФИО и телефон"
                : TruncateStatus(ex.Message, 160);
        }
        finally
        {
            // Runs on every path, including the session-expired branch, so the busy flag and
            // command states never stay stuck.
            IsCreatingContragent = false;
            SearchSenderPartyCommand.NotifyCanExecuteChanged();
            SearchReceiverPartyCommand.NotifyCanExecuteChanged();
            CreateReceiverContragentCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(PartyReceiverSearchHint));
        }
    }
}
