/*
 * Drives the sign-in service through the fixture's SSO and gateway. It covers password then SMS
 * code, wrong password and wrong code, switching and resending code channels, a revoked gateway
 * token, and restoring a session in a new program over the same database. Codes are read from the
 * fixture's outbox by phone number. The local database is inspected for the stored user and
 * gateway token.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QualaTec.Core.Abstractions;
using QualaTec.Core.Auth;
using QualaTec.Infrastructure.Db;

namespace QualaTec.Tests;

public sealed class Ek5AuthServiceTests(Ek5StandInFixture standIn) : IClassFixture<Ek5StandInFixture>
{
    /// <summary>
    /// The phone the fixture sends this user's codes to. LastCode and the outbox lookups are keyed
    /// by it.
    /// </summary>
    private const string IvanovaPhone = "+79990001122";

    [Fact]
    public async Task SignInWithTwoFactorCodeEndsWithProfileAndUsersRow()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        var auth = services.GetRequiredService<IEk5AuthService>();

        // This account needs a second factor, so login stops at NeedTwoFactor. The hint shows only
        // the phone's last four digits, and the other channels are offered.
        var first = await auth.LoginAsync("ivanova@torrirel.ru", "Parol-2026", rememberPassword: false);
        Assert.Equal(AuthStep.NeedTwoFactor, first.Step);
        Assert.Equal("Код отправлен в SMS на *** 1122", first.Message);
        Assert.Equal(["Получить код в Telegram", "Получить код в приложение TORRIREL"], auth.PendingOtp!.Channels);

        // The most recent code sent to the phone completes sign-in, sets the user id and clears
        // the pending code state.
        var result = await auth.SubmitTwoFactorAsync(standIn.LastCode(IvanovaPhone));

        Assert.Equal(AuthStep.Success, result.Step);
        Assert.Equal(777001, auth.CurrentUserId);
        Assert.Null(auth.PendingOtp);
        var profile = await auth.GetCurrentUserProfileAsync();
        Assert.Equal(("Иванова Анна Петровна", "KHB12", "Хабаровск (2343)"), (profile!.DisplayName, profile.OfficeCode, profile.OfficeCity));
        await using var db = await services.GetRequiredService<IDbContextFactory<QualaTecDbContext>>().CreateDbContextAsync();
        // Sign-in also wrote a users row with email and office UUID. The token stored there is the
        // same one the service hands out.
        var user = await db.Users.Include(x => x.GatewayToken).SingleAsync();
        Assert.Equal((777001, "ivanova@torrirel.ru", "6f0e1c52-3b1a-4a43-9d55-1f2a0c7b8e01"), (user.Id, user.Email, user.OfficeUuid));
        Assert.Equal(await auth.GetGatewayJwtAsync(), user.GatewayToken!.Token);
    }

    [Fact]
    public async Task WrongPasswordAndWrongCodeGiveTheirStepAndText()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        var auth = services.GetRequiredService<IEk5AuthService>();

        // The password check is case-sensitive: a lower-case first letter is refused and no user
        // is set.
        var wrongPassword = await auth.LoginAsync("ivanova@torrirel.ru", "parol-2026", rememberPassword: false);
        Assert.Equal((AuthStep.InvalidCredentials, "Неверное имя пользователя или пароль."), (wrongPassword.Step, wrongPassword.Message));
        Assert.Null(auth.CurrentUserId);

        await auth.LoginAsync("ivanova@torrirel.ru", "Parol-2026", rememberPassword: false);
        // A wrong code keeps the pending sign-in, so the calls that follow work on it.
        var wrongCode = await auth.SubmitTwoFactorAsync("12345x");
        Assert.Equal((AuthStep.InvalidOtp, "Неверный код подтверждения."), (wrongCode.Step, wrongCode.Message));

        // Another channel, then the same channel again: each sends a new code.
        var telegram = await auth.SendOtpChannelAsync(1);
        Assert.Equal("Код отправлен в Telegram на *** 1122", telegram.Message);
        var sent = standIn.State.Outbox.Count(m => m.To == IvanovaPhone);
        // Resending repeats the last chosen channel with its hint and adds exactly one outbox
        // message for the phone.
        var resent = await auth.ResendTwoFactorCodeAsync();
        Assert.Equal((AuthStep.NeedTwoFactor, telegram.Message), (resent.Step, resent.Message));
        Assert.Equal(sent + 1, standIn.State.Outbox.Count(m => m.To == IvanovaPhone));

        // The latest code sent, over the last channel, is the one accepted.
        Assert.Equal(AuthStep.Success, (await auth.SubmitTwoFactorAsync(standIn.LastCode(IvanovaPhone))).Step);
    }

    [Fact]
    public async Task RevokedGatewayTokenGivesUnauthorizedUntilSilentRefresh()
    {
        await using var services = await standIn.StartProgramAsync(Ek5StandInFixture.NewDatabasePath());
        var auth = services.GetRequiredService<IEk5AuthService>();
        var gateway = services.GetRequiredService<IEk5GatewayClient>();
        // This account signs in without a second factor and reaches Success in one step.
        Assert.Equal(AuthStep.Success, (await auth.LoginAsync("petrov@torrirel.ru", "Sklad-77", rememberPassword: true)).Step);

        await auth.InvalidateGatewayTokenAsync();
        // Once the token is invalidated, gateway calls throw UnauthorizedAccessException.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => gateway.GetRawAsync("check-login"));

        // Refresh gets a new gateway token without asking the user, after which check-login
        // answers with the user's office.
        var refreshed = await auth.TryRefreshGatewaySessionAsync();

        Assert.Equal(AuthStep.Success, refreshed.Step);
        Assert.Contains("SPB506", await gateway.GetRawAsync("check-login"));
    }

    [Fact]
    public async Task NewProgramOverSameDatabaseRestoresSession()
    {
        var databasePath = Ek5StandInFixture.NewDatabasePath();
        // The first program only signs in and is then disposed, leaving its session in the
        // database file.
        await using (var first = await standIn.StartProgramAsync(databasePath))
            await first.GetRequiredService<IEk5AuthService>().LoginAsync("petrov@torrirel.ru", "Sklad-77", rememberPassword: false);

        // The cached gateway_tokens row.
        await using (var second = await standIn.StartProgramAsync(databasePath))
        {
            var auth = second.GetRequiredService<IEk5AuthService>();
            // A fresh provider restores the same user id. The token is then invalidated, so the
            // third program must restore another way.
            Assert.True(await auth.TryRestoreSessionAsync());
            Assert.Equal(777002, auth.CurrentUserId);
            await second.GetRequiredService<IEk5GatewayClient>().GetRawAsync("check-login");
            await auth.InvalidateGatewayTokenAsync();
        }

        // No cached token: a silent refresh with the SSO cookies saved beside the database.
        await using var third = await standIn.StartProgramAsync(databasePath);
        var restored = third.GetRequiredService<IEk5AuthService>();
        Assert.True(await restored.TryRestoreSessionAsync());
        Assert.Equal("SPB506", (await restored.GetCurrentUserProfileAsync())!.OfficeCode);
        await third.GetRequiredService<IEk5GatewayClient>().GetRawAsync("check-login");
    }
}
