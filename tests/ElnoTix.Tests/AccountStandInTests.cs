using System.Windows.Forms;
using DarenAssist.App;
using DarenAssist.Core.Cloud;
using Xunit;

namespace ElnoTix.Tests;

/// <summary>The sign-in job through MainForm's account calls against stubs/VeltaVel, which always refuses the usage right.</summary>
[Collection("VELTAVEL_BASE_URL")]
public class AccountStandInTests
{
    [Fact]
    public void RegisterSignInRefusedStatusAndSignOut()
    {
        using var veltavel = new StandIn("VeltaVel", "http");
        Environment.SetEnvironmentVariable("VELTAVEL_BASE_URL", veltavel.Url);
        var remembered = Path.Combine(AppStorage.Root, "software-session.bin");
        UiThread.Run(async () =>
        {
            using var form = new MainForm();
            var captcha = await form.GetAccountCaptchaAsync(default);
            var code = veltavel.WaitForLine(line => line.StartsWith("captcha " + captcha.Token)).Split(' ')[2];
            await form.RegisterAccountAsync("13800138000", "bd@example.cn", "abc123", captcha.Token, code, true, default);

            var wrong = await Assert.ThrowsAsync<SoftwareAccountException>(() => form.SignInAccountAsync("13800138000", "abc999", default));
            Assert.Equal("手机号/邮箱或密码错误。", wrong.Message);

            await form.SignInAccountAsync("bd@example.cn", "abc123", default);
            // Sign-in succeeds without any usage right, so no tabs appear, yet the session is
            // remembered in a file.
            Assert.False(form.HasAccountAccess);
            Assert.False(form.CurrentAccountStatus!.Active);
            Assert.Equal("使用权待领取、兑换或校验", form.Controls.Find("licenseStatus", true).Single().Text);
            Assert.Empty(form.Controls.OfType<TabControl>().Single().TabPages);
            Assert.True(File.Exists(remembered));

            // Signing out deletes the remembered session file and clears the signed-in account.
            await form.SignOutAccountAsync(default);
            Assert.False(File.Exists(remembered));
            Assert.Null(form.SignedInAccount);
        });
    }

    [Fact]
    public async Task ShippedReleaseIsNotNewer()
    {
        using var veltavel = new StandIn("VeltaVel", "http");
        Environment.SetEnvironmentVariable("VELTAVEL_BASE_URL", veltavel.Url);
        using var update = new SoftwareUpdate();
        Assert.Null(await update.CheckAsync(MainForm.AccountClientVersion, default));
    }
}
