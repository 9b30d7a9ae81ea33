/*
 * Checks the IPS payment QR for a chosen charge: the payload text, the size of the rendered image
 * and the PNG written by the save button. It also checks how IpsService.BuildPayload cleans its
 * inputs. Saved bytes are compared with IpsService.GeneratePng at 12 px a module, so the file must
 * equal a fresh render of the payload shown in the view.
 */
using eZajednica.Forms;
using eZajednica.Services;
using Xunit;

namespace eZajednica.Tests;

public class IpsTests : TestBase
{
    [Fact]
    public void QrForChargeIsShownAndSavedAsPng()
    {
        var view = Show(new IpsPaymentsView());
        ChooseCharge(view, Unit("Stan 1"), "INVEST");
        SystemSettingsService.Set("payment_account", "160-0000000123456-78");
        ButtonNamed(view, "Generiši QR").PerformClick();
        var payload = Find<TextBox>(view, t => t.Multiline).Text;
        Assert.Equal("K:PR|V:01|C:1|R:160000000012345678|N:Braće Ribnikar 8|I:RSD1199,00|SF:289|S:Investicioni fond|RO:97971", payload);
        Assert.Equal(new Size(588, 588), Find<PictureBox>(view).Image.Size); // 12 px a module, quiet zone included

        var png = Path.Combine(DataHome, "ips.png");
        Dialogs(ButtonNamed(view, "Sačuvaj PNG").PerformClick, path: png);
        Assert.Equal(IpsService.GeneratePng(payload, 12), File.ReadAllBytes(png)); // the image shown above

        ChooseCharge(view, Unit("Stan 2"), "INVEST"); // another charge: its own QR is saved, not the one generated before
        var png2 = Path.Combine(DataHome, "ips2.png");
        Dialogs(ButtonNamed(view, "Sačuvaj PNG").PerformClick, path: png2);
        var second = Find<TextBox>(view, t => t.Multiline).Text;
        // The second unit's charge ends its reference in a different digit, showing the payload
        // was rebuilt for the new selection.
        Assert.EndsWith("|RO:97972", second);
        Assert.Equal(IpsService.GeneratePng(second, 12), File.ReadAllBytes(png2));
    }

    [Fact]
    public void PayloadKeepsAccountDigitsUsesDecimalCommaAndDropsSeparators()
    {
        // Spaces and dashes leave the account, while a bar or line break inside a text becomes a
        // space and trailing spaces go. The amount gets a decimal comma and two places. The
        // reference is its model followed by its digits, so 00 and 12-34 give 001234.
        Assert.Equal("K:PR|V:01|C:1|R:160000000012345678|N:Stambena zajednica   Ulaz A|I:RSD1234,50|SF:189|S:Održavanje mart 2026|RO:001234",
            IpsService.BuildPayload(" 160-0000000123456-78 ", "Stambena zajednica | Ulaz A", 1234.5m, "Održavanje\nmart|2026 ", "12-34", "00", "189"));
    }
}
