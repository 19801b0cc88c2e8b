/*
 * Drives AccountService against StubHost's account endpoints and reads each emailed sign-in code
 * from the host's Mail queue in-process. Most tests build a fresh AccountService after acting. An
 * assertion on that fresh instance can pass only through the session the earlier instance saved
 * under the sandbox data folder. The last test calls the static launch-token rules directly and
 * starts no sandbox.
 */
using Xunit;

namespace Virtue.Launcher.Tests;

public sealed class AccountServiceTests
{
    /// <summary>
    /// Signs up, then verifies with the newest code mailed to that address, so an older code for it
    /// or a code for another address is not picked; the returned instance is signed in.
    /// </summary>
    private static async Task<AccountService> SignUpAsync(Sandbox box, string email, string name)
    {
        var account = new AccountService(null, null, null);
        string challenge = await account.RequestSignUpCodeAsync(email, name);
        await account.VerifyAsync(challenge, box.Host.Mail.Last(mail => mail.Email == email).Code);
        return account;
    }

    [Fact]
    public async Task SignUpAndSignInWithEmailedCodesAreRemembered()
    {
        await using var box = await Sandbox.StartAsync();
        AccountService account = await SignUpAsync(box, "ana@example.com", "Ana");

        Assert.Equal("Ana", await new AccountService(null, null, null).GetDisplayNameAsync());
        account.SignOut();
        Assert.False(new AccountService(null, null, null).IsSignedIn);

        // The padded address must still find the account that was made without spaces, and
        // Mail.Last() is then this sign-in code.
        string challenge = await account.RequestCodeAsync(" ana@example.com ");
        await account.VerifyAsync(challenge, box.Host.Mail.Last().Code);
        var next = new AccountService(null, null, null);
        Assert.True(next.IsSignedIn);
        Assert.Equal("Ana", await next.GetDisplayNameAsync());
    }

    [Fact]
    public async Task SessionSavedUnderAnotherEntropyReadsAsNoSession()
    {
        await using var box = await Sandbox.StartAsync();
        await SignUpAsync(box, "ana@example.com", "Ana");
        // Root/legacy is the folder Sandbox gives VIRTUE_LEGACY_SEKAI_DATA. Moving the only saved
        // session there leaves the data folder without one, and a fresh instance must then report
        // signed out.
        string legacy = Path.Combine(box.Root, "legacy");
        Directory.CreateDirectory(legacy);
        File.Move(Path.Combine(box.DataRoot, "launcher-session.bin"), Path.Combine(legacy, "launcher-session.bin"));

        Assert.False(new AccountService(null, null, null).IsSignedIn);
    }

    [Fact]
    public async Task UnknownAddressAndWrongCodeAreRefused()
    {
        await using var box = await Sandbox.StartAsync();
        var account = new AccountService(null, null, null);

        var unknown = await Assert.ThrowsAsync<AccountException>(() => account.RequestCodeAsync("nobody@example.com"));
        Assert.Equal(AccountService.AccountNotFoundCode, unknown.Code);

        string challenge = await account.RequestSignUpCodeAsync("ben@example.com", "Ben");
        string code = box.Host.Mail.Last().Code;
        // Picks a code that differs from the mailed one: if the mail held 000000 the test sends
        // 111111, otherwise it sends 000000.
        await Assert.ThrowsAsync<AccountException>(() => account.VerifyAsync(challenge, code == "000000" ? "111111" : "000000"));
        Assert.False(account.IsSignedIn);
    }

    [Fact]
    public async Task LaunchTokenIsIssuedForTheTitleAndARefusedSessionEnds()
    {
        await using var box = await Sandbox.StartAsync();
        AccountService account = await SignUpAsync(box, "ana@example.com", "Ana");

        LaunchTokenResult issued = await account.RequestLaunchTokenAsync(GameTitles.WrongAlley);
        Assert.Equal(LaunchTokenStatus.Issued, issued.Status);
        Assert.False(string.IsNullOrEmpty(issued.Token));

        // Revoke ends the session only on the host. The next request must still come back
        // SignedOut, mark SessionEnded and drop the saved session, as the fresh instance shows.
        box.Host.Revoke("ana@example.com");
        Assert.Equal(LaunchTokenStatus.SignedOut, (await account.RequestLaunchTokenAsync(GameTitles.WrongAlley)).Status);
        Assert.True(account.SessionEnded);
        Assert.False(account.IsSignedIn);
        Assert.False(new AccountService(null, null, null).IsSignedIn);
    }

    [Fact]
    public void LaunchTokenRulesRefuseAnotherGameAndScopeOnlySekaiImplicitly()
    {
        // A token scoped to Virtue Sekai is refused for Wrong Alley. An unscoped token counts as
        // issued for Virtue Sekai but as NotScoped for Dark Contrition.
        Assert.Throws<AccountException>(() => AccountService.ClassifyLaunchToken(GameTitles.WrongAlley, "t", GameTitles.VirtueSekaiId));
        Assert.Equal(new LaunchTokenResult(LaunchTokenStatus.Issued, "t"), AccountService.ClassifyLaunchToken(GameTitles.VirtueSekai, "t", null));
        Assert.Equal(new LaunchTokenResult(LaunchTokenStatus.NotScoped), AccountService.ClassifyLaunchToken(GameTitles.DarkContrition, "t", null));
    }
}
