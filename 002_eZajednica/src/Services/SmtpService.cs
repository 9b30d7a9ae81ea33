/*
 * Sends a plain or HTML email using SMTP settings read from SystemSettingsService on every call,
 * so settings changes take effect without restarting.
 */
using System.Net.Mail;
using System.Net;

namespace eZajednica.Services;

public static class SmtpService
{
    public static void Send(string recipients, string subject, string body)
    {
        var host = SystemSettingsService.Get("smtp_host");
        var port = SystemSettingsService.GetInt("smtp_port", 587);
        var from = SystemSettingsService.Get("smtp_from");
        // Host and sender address are mandatory; port, SSL and timeout default to 587, true and
        // 30000 ms.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(from)) throw new InvalidOperationException("SMTP nije podešen.");
        using var client = new SmtpClient(host, port)
        {
            EnableSsl      = SystemSettingsService.GetBool("smtp_ssl", true),
            Timeout = SystemSettingsService.GetInt("smtp_timeout", 30000)
        };
        // The password is read through GetSecret, so an undecryptable value arrives as an empty
        // string rather than an exception.
        var user = SystemSettingsService.Get("smtp_user"); var pass = SystemSettingsService.GetSecret("smtp_password");
        // A configured user name means explicit credentials; otherwise the
        // smtp_default_credentials setting decides whether default credentials are used.
        if (!string.IsNullOrWhiteSpace(user)) client.Credentials = new NetworkCredential(user, pass);
        else client.UseDefaultCredentials = SystemSettingsService.GetBool("smtp_default_credentials", false);
        using var message = new MailMessage
        {
            From = new MailAddress(from, SystemSettingsService.Get("smtp_from_name", "eZajednica")),
            Subject = subject,
            Body = body,
            IsBodyHtml = SystemSettingsService.GetBool("smtp_html", false)
        };
        var replyTo = SystemSettingsService.Get("smtp_reply_to");
        if (!string.IsNullOrWhiteSpace(replyTo)) message.ReplyToList.Add(replyTo);
        var bcc = SystemSettingsService.Get("smtp_bcc");
        if (!string.IsNullOrWhiteSpace(bcc)) message.Bcc.Add(bcc);
        foreach (var r in recipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0)) message.To.Add(r);
        // Send runs synchronously and lets SMTP or address-format exceptions reach the caller.
        client.Send(message);
    }
}
