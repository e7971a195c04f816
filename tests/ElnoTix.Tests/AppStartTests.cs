using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using DarenAssist.App;
using Xunit;

namespace ElnoTix.Tests;

[Collection("VELTAVEL_BASE_URL")]
public class AppStartTests
{
    [Fact]
    public void StartWithoutSessionOrReachableServiceKeepsTheAccountGate()
    {
        // A loopback port with nothing listening stands for an account service that cannot be reached.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Environment.SetEnvironmentVariable("VELTAVEL_BASE_URL", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
        listener.Stop();
        string? seen = null;
        UiThread.Run(async () =>
        {
            var form = new MainForm();
            // Shown opens the account dialog modally, so the window is shown from a later message.
            SynchronizationContext.Current!.Post(_ => form.Show(), null);
            SoftwareAccountDialog? dialog;
            while ((dialog = Application.OpenForms.OfType<SoftwareAccountDialog>().FirstOrDefault(d => d.Visible)) is null) await Task.Delay(100);
            Control Find(string name) => dialog.Controls.Find(name, true).Single();
            Find("accountInput").Text = "13800000000";
            Find("passwordInput").Text = "abc123";
            ((Button)Find("submitButton")).PerformClick();
            do await Task.Delay(100); while (!Find("submitButton").Enabled);
            seen = $"{form.Controls.OfType<TabControl>().Single().Visible} {form.Controls.Find("accountGate", true).Single().Visible} "
                + $"{form.Controls.Find("licenseStatus", true).Single().Text} {form.HasAccountAccess} {Find("statusMessage").Text}";
            // Closing the first-start dialog without a usage right closes the program's window too.
            dialog.Close();
            while (!form.IsDisposed) await Task.Delay(100);
        });
        Assert.Equal("False True 未登录 False 暂时无法核对账号与软件使用权，请检查网络后重试。", seen);
    }

    [Fact]
    public void CaptchaRendererDrawsTheSvgAtItsSize()
    {
        const string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"120\" height=\"40\"><rect width=\"120\" height=\"40\" fill=\"#ffffff\"/>"
            + "<line x1=\"0\" y1=\"20\" x2=\"120\" y2=\"20\" stroke=\"#000000\" stroke-width=\"2\"/><text x=\"8\" y=\"32\" font-size=\"26\" fill=\"#000000\">4821</text></svg>";
        using var image = (Bitmap)CaptchaRenderer.Render(svg);
        Assert.Equal(new Size(120, 40), image.Size);
        Assert.True(image.GetPixel(2, 2).GetBrightness() > 0.9f);
        // The 2-pixel line alone inks 240 pixels; the text adds more.
        Assert.True(Enumerable.Range(0, 120 * 40).Count(i => image.GetPixel(i % 120, i / 120).GetBrightness() < 0.5f) > 300);
    }
}
