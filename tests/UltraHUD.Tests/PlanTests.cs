/*
 * Checks LicenseHelper's rules for free, current and expired premium licences, and AccountService
 * restoring Session from its local cache file. The session test runs in the Session collection and
 * inside TempDataHome, so the cache path resolves under an empty temporary data folder and Session
 * starts reset.
 */
using UltraHUD;
using Xunit;

namespace UltraHUD.Tests;

[Collection(SessionCollection.Name)]
public class PlanTests
{
    [Fact]
    public void FreePremiumAndExpiredLicences()
    {
        Assert.False(LicenseHelper.HasPremium(0, ""));
        Assert.Equal("Free", LicenseHelper.GetLicenseText(0, null));

        // Dates are given as yyyy-MM-dd in UTC. Thirty days ahead is premium, one day back makes
        // the effective licence 0, and an unparseable date is not premium.
        string future = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd");
        Assert.True(LicenseHelper.HasPremium(1, future));
        Assert.Equal(1, LicenseHelper.GetEffectiveLicense(1, future));
        Assert.Equal("Premium", LicenseHelper.GetLicenseText(1, future));

        string past = DateTime.UtcNow.AddDays(-1).ToString("yyyy-MM-dd");
        Assert.Equal(0, LicenseHelper.GetEffectiveLicense(1, past));
        Assert.False(LicenseHelper.HasPremium(1, "not a date"));
    }

    [Fact]
    public void SessionIsRestoredFromTheCacheFileAndStaysFreeWithoutIt()
    {
        using var home = new TempDataHome();
        AccountService.RestoreSessionFromLocalCache(validateWithBackend: false);
        Assert.Equal(0, Session.License);

        string until = DateTime.UtcNow.AddDays(10).ToString("O");
        Directory.CreateDirectory(Path.GetDirectoryName(AccountService.CacheFilePath)!);
        File.WriteAllText(AccountService.CacheFilePath,
            $$"""{"Token":"t","License":1,"UserId":7,"Email":"a@b.c","LicenseValidUntil":"{{until}}"}""");

        // With backend validation on, the cached premium licence is not applied and License stays
        // 0. Without validation, the cached user id and licence are taken as written.
        AccountService.RestoreSessionFromLocalCache(validateWithBackend: true);
        Assert.Equal(0, Session.License);

        AccountService.RestoreSessionFromLocalCache(validateWithBackend: false);
        Assert.Equal(7, Session.UserId);
        Assert.True(LicenseHelper.HasPremium(Session.License, Session.LicenseValidUntil));
    }
}
