/*
 * Reads the store's delivery settings that the other services use: the bot token and chat id of
 * store_settings row 1 and the admin mail recipients in erp_settings. Missing rows give empty
 * strings; any failure becomes the usual {success:false,error} envelope.
 */
using System.Text.Json;
using Persistence;

namespace ElroRia;

public sealed class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public string LoadSettings()
    {
        try
        {
            using var conn = ConnectionProvider.OpenConnection();
            string botToken = string.Empty, chatId = string.Empty;
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT bot_token, chat_id FROM store_settings WHERE id = 1";
                using var r = cmd.ExecuteReader();
                if (r.Read())
                {
                    botToken = r.GetString(0);
                    chatId = r.GetString(1);
                }
            }

            using var recipients = conn.CreateCommand();
            recipients.CommandText = "SELECT admin_email_recipients FROM erp_settings LIMIT 1";
            string adminEmailRecipients = recipients.ExecuteScalar() as string ?? string.Empty;
            return JsonSerializer.Serialize(new { Success = true, Data = new { botToken, chatId, adminEmailRecipients } }, JsonOptions);
        }
        catch (Exception exception)
        {
            return JsonSerializer.Serialize(new { Success = false, Error = exception.Message }, JsonOptions);
        }
    }
}
