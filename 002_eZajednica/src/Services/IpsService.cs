/*
 * Builds a pipe-separated payment QR text from account, recipient, amount and reference, and
 * renders it as a PNG QR code at error-correction level M.
 */
using System.Globalization;
using QRCoder;

namespace eZajednica.Services;

public static class IpsService
{
    public static string BuildPayload(string account, string recipient, decimal amount, string purpose, string reference, string model = "97", string code = "289")
    {
        // Pipes and line breaks would break the tag|value structure, so they become spaces.
        string Clean(string s) => s.Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
        account = new string((account ?? "").Where(char.IsLetterOrDigit).ToArray());
        // The amount is formatted with two decimals and a comma separator: 1234.5 becomes
        // "1234,50".
        var money = amount.ToString("0.00", CultureInfo.InvariantCulture).Replace('.', ',');
        // The model is prefixed to the reference with non-alphanumerics stripped; model 97 and
        // reference "12-34" give "RO:971234".
        return $"K:PR|V:01|C:1|R:{account}|N:{Clean(recipient)}|I:RSD{money}|SF:{code}|S:{Clean(purpose)}|RO:{model}{new string((reference ?? "").Where(char.IsLetterOrDigit).ToArray())}";
    }
    public static byte[] GeneratePng(string payload, int pixels = 12)
    {
        using var qr = new QRCodeGenerator();
        using var data = qr.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(pixels);
    }
}
