/*
 * Checks the pure Core rules directly, with no services or I/O. Covered are scanner barcode
 * classification, whether an order can be issued at the operator's office and why not, the choice
 * of issue method, money parsing and change, masking of personal data, wizard step rules,
 * chargeable weight, login normalization and cache age. Each test calls static members with
 * literal inputs and expects exact outputs. Any change to a user-facing Russian text or a
 * threshold in those rules must be made here as well.
 */
using QualaTec.Core.Auth;
using QualaTec.Core.Orders;

namespace QualaTec.Tests;

public sealed class ReceivingBarcodeClassifierTests
{
    /// <summary>
    /// Bracketed prefixes are stripped down to their payload and trailing spaces are dropped. A
    /// bare ten-digit number reads as an order and "12-00045" as a shelf. The shorter "12-045" is
    /// not accepted as a shelf, so it yields Unknown with an empty value.
    /// </summary>
    [Theory]
    [InlineData("[ITM]123456", ReceivingBarcodeKind.CargoPlace, "123456")]
    [InlineData("[CDK]1098765432 ", ReceivingBarcodeKind.Order, "1098765432")]
    [InlineData("12-00045", ReceivingBarcodeKind.Shelf, "12-00045")]
    [InlineData("1098765432", ReceivingBarcodeKind.Order, "1098765432")]
    [InlineData("12-045", ReceivingBarcodeKind.Unknown, "")]
    public void ClassifiesScannerInput(string raw, ReceivingBarcodeKind kind, string value)
    {
        var result = ReceivingBarcodeClassifier.Classify(raw);

        Assert.Equal(kind, result.Kind);
        Assert.Equal(value, result.Value);
    }

    [Fact]
    public void UnwedgesRussianLayoutBeforeMatching()
    {
        // The scanner typed "[ITM]" with the Russian layout on: "[" → "х", "I" → "Ш", "T" → "Е", "M" → "Ь", "]" → "ъ".
        var result = ReceivingBarcodeClassifier.Classify("хШЕЬъ42");

        // The digits are the same on both layouts, so only the prefix needs converting and the
        // payload comes back exactly as typed.
        Assert.Equal(ReceivingBarcodeKind.CargoPlace, result.Kind);
        Assert.Equal("42", result.Value);
    }
}

public sealed class OrderIssueRulesTests
{
    /// <summary>
    /// Every order gets the same number and defaults to office KHB12. Passing null leaves the
    /// office unknown, which exercises the office checks.
    /// </summary>
    private static OrderSummary Order(string status, string? office = "KHB12") =>
        new() { OrderNumber = "1098765432", Status = status, OfficeCode = office };

    [Fact]
    public void IssuableOrderInOwnOfficeHasNoBlockReason()
    {
        // Office codes are compared without regard to case, so the order's KHB12 matches the
        // operator's khb12.
        Assert.True(OrderIssueRules.CanIssue(Order(OrderIssueRules.RequiredStatus), "khb12"));
    }

    /// <summary>
    /// Each row fails exactly one check, listed in this order: already delivered, any status other
    /// than RequiredStatus (quoted in the text), unknown order office, unknown operator office, and
    /// finally a mismatch whose text names both offices.
    /// </summary>
    [Theory]
    [InlineData("Вручен", "KHB12", "KHB12", "Заказ уже вручён")]
    [InlineData("В пути", "KHB12", "KHB12", "Выдача недоступна: статус «В пути»")]
    [InlineData(OrderIssueRules.RequiredStatus, null, "KHB12", "Не удалось определить офис заказа")]
    [InlineData(OrderIssueRules.RequiredStatus, "KHB12", null, "Не удалось определить ваш ПВЗ")]
    [InlineData(OrderIssueRules.RequiredStatus, "MSK5", "KHB12", "Заказ в офисе MSK5, а не в вашем (KHB12)")]
    public void GivesFirstFailingReason(string status, string? orderOffice, string? userOffice, string reason)
    {
        Assert.Equal(reason, OrderIssueRules.GetBlockReason(Order(status, orderOffice), userOffice));
    }

    [Fact]
    public void OfficeCodeMatchesTheWarehouseAndTheSenderDeskOnlyAsAWholeCode()
    {
        // A location matches when its leading code equals the office code, ignoring case. KHB12
        // does not match KHB1, so a prefix of a longer code is not enough.
        Assert.True(OfficeOrderMatcher.IsAtOffice("KHB1, Хабаровск, ул. Ленина 1", null, "khb1"));
        Assert.False(OfficeOrderMatcher.IsAtOffice("KHB12, Хабаровск, ул. Ленина 1", null, "KHB1"));

        var created = new OrderSummary { OrderNumber = "14", Status = "Создан", SenderLocation = "KHB12, Хабаровск, ул. Ленина 1" };
        // The operator's office is trimmed before comparison. A created order at its sender office
        // gets the outbound card even when it was not opened from order creation.
        Assert.True(OutboundOrderRules.ShouldUseOutboundCard(created, " KHB12 ", false));
        Assert.False(OutboundOrderRules.ShouldUseOutboundCard(created, "KHB1", false));
    }
}

public sealed class IssueMethodClassifierTests
{
    /// <summary>
    /// The defaults describe an order that can be confirmed by an app code and has no user id. Each
    /// assertion overrides only the field it is testing.
    /// </summary>
    private static TorrirelCodeConfirmInfo Info(bool canConfirm, string? codeType = "SUPER_APP", string? idUser = null) =>
        new() { OrderNumber = "1", CanConfirmByCode = canConfirm, TorrirelCodeType = codeType, TorrirelIdUser = idUser };

    [Fact]
    public void PicksIssueMethodFromConfirmInfo()
    {
        // With no info, or when code confirmation is not allowed, the passport route is chosen. An
        // allowed code picks the app code unless the ID code type, a user id or the
        // need_Torrirel_Id message asks for the ID route, and any one of those is enough.
        Assert.Equal(IssueMethod.Passport, IssueMethodClassifier.Classify(null));
        Assert.Equal(IssueMethod.Passport, IssueMethodClassifier.Classify(Info(canConfirm: false)));
        Assert.Equal(IssueMethod.SuperAppCode, IssueMethodClassifier.Classify(Info(canConfirm: true)));
        Assert.Equal(IssueMethod.TorrirelId, IssueMethodClassifier.Classify(Info(canConfirm: true, codeType: "TORRIREL_ID_CODE")));
        Assert.Equal(IssueMethod.TorrirelId, IssueMethodClassifier.Classify(Info(canConfirm: true, idUser: "u-1")));
        Assert.Equal(IssueMethod.TorrirelId, IssueMethodClassifier.Classify(new TorrirelCodeConfirmInfo
        {
            OrderNumber = "1",
            CanConfirmByCode = true,
            TorrirelCodeType = "SUPER_APP",
            Messages = [new TorrirelCodeMessage { Code = "need_Torrirel_Id" }],
        }));
    }
}

public sealed class PaymentWizardTests
{
    [Theory]
    [InlineData("1500", 1500)]
    [InlineData("1 500,50", 1500.50)]
    [InlineData(" 1234.5 ", 1234.5)]
    public void ParsesTenderedMoney(string text, decimal expected)
    {
        Assert.True(PaymentWizard.TryParseMoney(text, out var amount));
        Assert.Equal(expected, amount);
    }

    [Theory]
    [InlineData("")]
    [InlineData("1.500,50")]
    [InlineData("сто")]
    public void RejectsUnreadableMoney(string text)
    {
        Assert.False(PaymentWizard.TryParseMoney(text, out _));
    }

    [Fact]
    public void CalculatesChangeOnlyWhenTenderCoversDebt()
    {
        // Change is tender minus debt: 1500 − 1234.50 = 265.50, and an exact tender gives 0.
        Assert.True(PaymentWizard.TryCalculateChange(1234.50m, 1500m, out var change));
        Assert.Equal(265.50m, change);
        Assert.True(PaymentWizard.TryCalculateChange(100m, 100m, out change));
        Assert.Equal(0m, change);
        // A short tender fails, and so does a zero debt, which also leaves change at 0.
        Assert.False(PaymentWizard.TryCalculateChange(100m, 99.99m, out change));
        Assert.False(PaymentWizard.TryCalculateChange(0m, 50m, out change));
        Assert.Equal(0m, change);
    }
}

public sealed class OrderCardRulesTests
{
    [Fact]
    public void MasksSurnameAndPhoneUntilRevealed()
    {
        // The surname keeps its first letter and the rest become stars, so an 8-letter surname
        // shows one letter and 7 stars. The given names stay visible.
        Assert.Equal("С******* Ольга Викторовна", PersonalDataMasking.MaskFullName("Смирнова Ольга Викторовна"));
        // A +7 number keeps its layout, with the middle digits hidden and only the last four shown
        // as 00-01. Other numbers become stars except their last four digits. Null shows a dash.
        Assert.Equal("+7 (***) ***-00-01", PersonalDataMasking.MaskPhone("+79140000001"));
        Assert.Equal("********0001", PersonalDataMasking.MaskPhone("375291230001"));
        Assert.Equal("—", PersonalDataMasking.MaskPhone(null));
    }

    [Fact]
    public void PassportWizardConfirmsThePrintStepOnlyAfterPrinting()
    {
        // The app install step cannot be confirmed even after printing. Only the print step
        // depends on the waybill flag, and asking for a step past TotalSteps throws.
        Assert.False(PassportIssueWizard.CanConfirmStep(PassportIssueWizard.AppInstallStepNumber, waybillPrinted: true));
        Assert.False(PassportIssueWizard.CanConfirmStep(PassportIssueWizard.PrintStepNumber, waybillPrinted: false));
        Assert.True(PassportIssueWizard.CanConfirmStep(PassportIssueWizard.PrintStepNumber, waybillPrinted: true));
        Assert.Throws<ArgumentOutOfRangeException>(() => PassportIssueWizard.GetStep(PassportIssueWizard.TotalSteps + 1));
    }

    [Fact]
    public void OutboundCoachingFocusesOnTheFirstStepNotDone()
    {
        // The five coaching steps always come back in a fixed order. For a created, unpaid order,
        // the focus hint speaks to its status still being Created.
        var unpaid = OutboundDeskCoaching.Build("1400000001", "Создан", true, true, 560m, false, false, false, false);
        Assert.Equal(["intake", "payment", "print", "give_waybill", "tracking"], unpaid.Select(x => x.Id));
        Assert.StartsWith("Статус ещё «Создано»", OutboundDeskCoaching.CurrentFocusHint(unpaid));

        var paidAndAccepted = OutboundDeskCoaching.Build("1400000001", "Принят в офисе отправителя", true, false, 0m, true, false, false, false);
        // Once payment and acceptance are done, the focus moves on to printing the barcode and
        // sticking it on the place.
        Assert.Equal("Накладная есть — напечатайте ШК и наклейте на место.", OutboundDeskCoaching.CurrentFocusHint(paidAndAccepted));
    }
}

public sealed class CreateOrderWizardRulesTests
{
    [Fact]
    public void ChargesTheLargerOfPhysicalAndVolumetricWeight()
    {
        // Chargeable weight is the larger of actual and volumetric weight. 40 × 30 × 20 = 24,000
        // cm³, and the expected 4.8 kg equals that at 5,000 cm³ per kg, which beats the actual 3
        // kg. With no actual weight the volumetric one is used, and an empty dimension fails.
        Assert.True(CreateOrderWizard.TryGetChargeableWeightKg(3m, "40", "30", "20", out var chargeable));
        Assert.Equal(4.8m, chargeable);
        Assert.True(CreateOrderWizard.TryGetChargeableWeightKg(null, "40", "30", "20", out chargeable));
        Assert.Equal(4.8m, chargeable);
        Assert.False(CreateOrderWizard.TryGetChargeableWeightKg(0m, "", "30", "20", out _));
    }

    [Fact]
    public void LinearStepsGoForwardAndBackInOrder()
    {
        // Walks forward from the first phase, checking each step number and that going back from
        // the next phase returns here. After LinearStepCount − 1 moves it must stand on the last
        // phase.
        var phase = CreateOrderPhase.SafetyRefuse;
        for (var step = 1; step < CreateOrderWizard.LinearStepCount; step++)
        {
            Assert.Equal(step, CreateOrderWizard.GetLinearStepNumber(phase));
            var next = CreateOrderWizard.GetNextLinearPhase(phase)!.Value;
            Assert.Equal(phase, CreateOrderWizard.GetPreviousLinearPhase(next));
            phase = next;
        }

        // The progress text for the last phase reads step 10 of 10, and there is no phase after
        // it.
        Assert.Equal((CreateOrderPhase.FinalizeSummary, "Шаг 10 из 10"), (phase, CreateOrderWizard.GetLinearProgress(phase)));
        Assert.Null(CreateOrderWizard.GetNextLinearPhase(phase));
    }
}

public sealed class SignInAndWarehouseRulesTests
{
    [Fact]
    public void BareLoginGetsTheCompanyDomainAndForeignMailIsRefused()
    {
        // A bare login is trimmed and gets the corporate domain appended. Any other mail domain is
        // refused with the corporate-login message.
        Assert.True(TorrirelEmailNormalizer.TryNormalize(" ivanova ", out var email, out _));
        Assert.Equal("ivanova@torrirel.ru", email);
        Assert.False(TorrirelEmailNormalizer.TryNormalize("ivanova@mail.ru", out _, out var error));
        Assert.Equal("Используйте корпоративный логин или email @torrirel.ru", error);
        // A 429 response text is taken as an SSO ban, while a plain wrong-password message is not.
        Assert.True(SsoBan.LooksLike("Response status code 429 (Too Many Requests)"));
        Assert.False(SsoBan.LooksLike("Неверное имя пользователя или пароль."));
    }

    [Fact]
    public void WarehouseRefreshesOnOpenOnlyWhenTheCacheIsOlderThanTheSetting()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        // No cache time means refresh. A cache exactly 60 minutes old under a 60-minute setting is
        // not refreshed, but one a minute older is, so the age must strictly exceed the setting.
        Assert.True(WarehouseCacheRefreshRules.ShouldAutoRefresh(null, now, 60));
        Assert.False(WarehouseCacheRefreshRules.ShouldAutoRefresh(now.AddMinutes(-60), now, 60));
        Assert.True(WarehouseCacheRefreshRules.ShouldAutoRefresh(now.AddMinutes(-61), now, 60));
    }
}
