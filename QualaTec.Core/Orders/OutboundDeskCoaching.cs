/*
 * Builds the checklist for handling an outgoing order at the desk and picks the hint to focus on.
 * Build always returns five steps in fixed order, intake, payment, printing, handing over a
 * waybill and telling the tracking number, each tagged with one of the Step constants.
 * CurrentFocusHint then returns the hint of the first step not yet done.
 */
namespace QualaTec.Core.Orders;

public static class OutboundDeskCoaching
{
    public const string StepIntake = "intake";
    public const string StepPayment = "payment";
    public const string StepPrint = "print";
    public const string StepGiveWaybill = "give_waybill";
    public const string StepTracking = "tracking";

    public static IReadOnlyList<OutboundDeskStep> Build(
        string? orderNumber,
        string? status,
        bool paymentKnown,
        bool paymentRequired,
        decimal? amountDue,
        bool waybillPrinted,
        bool barcodePrinted,
        bool waybillGivenToSender,
        bool trackingTold)
    {
        var steps = new List<OutboundDeskStep>(5);

        // Intake is done whenever OutboundOrderRules.IsCreatedStatus rejects the status; a created
        // status leaves the step open and actionable.
        var intakeDone = !OutboundOrderRules.IsCreatedStatus(status);
        steps.Add(new OutboundDeskStep(
            StepIntake,
            "1. Поставить на приход",
            intakeDone
                ? "Груз уже принят в офисе отправителя."
                : "Статус ещё «Создано» — поставьте заказ на приход (вкладка «Приёмка» или ЭК5), иначе груз не уедет.",
            intakeDone,
            !intakeDone));

        if (!paymentKnown)
        {
            // While payment is unknown the step is neither done nor actionable, yet
            // CurrentFocusHint can still return its waiting hint because it only checks IsDone.
            steps.Add(new OutboundDeskStep(
                StepPayment,
                "2. Взять оплату с отправителя",
                "Проверяем долг на сервере…",
                false,
                false));
        }
        else if (paymentRequired && amountDue is > 0)
        {
            // Reached only when payment is required and amountDue is positive; a null or zero
            // amount falls to the done branch even if payment is flagged required. N2 prints 1500
            // with two decimals and culture grouping.
            steps.Add(new OutboundDeskStep(
                StepPayment,
                "2. Взять оплату с отправителя",
                $"К оплате {amountDue.Value:N2} ₽ — примите на стойке (нал или терминал), пока не оплачено.",
                false,
                true));
        }
        else
        {
            steps.Add(new OutboundDeskStep(
                StepPayment,
                "2. Взять оплату с отправителя",
                "Оплата с отправителя не требуется / уже принята.",
                true,
                false));
        }

        // Done only when both the waybill and the barcode are printed; the hint names whichever of
        // the two is still missing.
        var printDone = waybillPrinted && barcodePrinted;
        var printHint = waybillPrinted && barcodePrinted
            ? "Накладная и ШК распечатаны."
            : waybillPrinted
                ? "Накладная есть — напечатайте ШК и наклейте на место."
                : barcodePrinted
                    ? "ШК есть — напечатайте накладную (обычно 2 копии)."
                    : "Напечатайте ШК мест и накладную (кнопки «ШК» и «Печать»).";
        steps.Add(new OutboundDeskStep(
            StepPrint,
            "3. Распечатать ШК и накладные",
            printHint,
            printDone,
            !printDone));

        steps.Add(new OutboundDeskStep(
            StepGiveWaybill,
            "4. Отдать одну накладную отправителю",
            waybillGivenToSender
                ? "Отмечено: экземпляр отдан отправителю."
                : "Один экземпляр накладной отдайте отправителю, второй оставьте в офисе.",
            waybillGivenToSender,
            !waybillGivenToSender));

        // A blank order number appears as a dash in both tracking hints; otherwise it is trimmed.
        var number = string.IsNullOrWhiteSpace(orderNumber) ? "—" : orderNumber.Trim();
        steps.Add(new OutboundDeskStep(
            StepTracking,
            "5. Сообщить номер для отслеживания",
            trackingTold
                ? $"Номер {number} сообщён клиенту."
                : $"Назовите клиенту номер заказа: {number}. Можно скопировать кнопкой ⧉ рядом с номером.",
            trackingTold,
            !trackingTold));

        return steps;
    }

    /// <summary>
    /// Scans in list order, so the earliest unfinished step wins; an empty list or one with every
    /// step done yields the completion message.
    /// </summary>
    public static string CurrentFocusHint(IReadOnlyList<OutboundDeskStep> steps)
    {
        foreach (var step in steps)
        {
            if (!step.IsDone)
            {
                return step.Hint;
            }
        }

        return "Все шаги исходящего заказа выполнены.";
    }
}
