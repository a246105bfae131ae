/*
 * Runs a timer-driven reporting job: starting 20 seconds after Start, each 30-second tick reads
 * one settings row and, once per local day after the configured time, builds report messages,
 * splits them into chunks and stages them as numbered rows in a database queue. Every tick then
 * drains that queue, posting chunks one at a time to a chat through a bot HTTP API and marking
 * each row by outcome. Draining stops at the first failure so later chunks keep their order. Two
 * interlocked flags keep ticks and drains from overlapping, and a lookup of the bot's latest
 * update can resolve a chat id and title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using Npgsql;
using NpgsqlTypes;
using ElroRia;
using Qt;

namespace Persistence;

/// <summary>
/// All members are static, so the timer, the two guard flags and the HTTP client are shared by
/// every caller in the process.
/// </summary>
[Qt.Ignore]
static class ReportScheduler
{
    /// <summary>
    /// Held in a static field so the timer stays referenced and keeps firing after Start returns;
    /// calling Start again replaces the reference with a second timer.
    /// </summary>
    private static Timer timer;
    /// <summary>
    /// Set to 1 while a tick runs and reset in its finally block, so a tick that outlasts the
    /// 30-second period makes the next callback return at once.
    /// </summary>
    private static int tickRunning;
    /// <summary>
    /// Guards DrainQueue the same way, because both the timer and QueueAndSend can start a drain.
    /// </summary>
    private static int drainRunning;
    /// <summary>
    /// One client is reused for every bot call, and its 15-second timeout caps each synchronous
    /// Send in PostJson and FetchStatus.
    /// </summary>
    private static readonly HttpClient http = new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    public static void Start()
    {
        // First tick after 20 seconds, then one every 30 seconds; callbacks run on thread-pool
        // threads, which is why Tick needs its own overlap guard.
        timer = new Timer(_ => Tick(), null, TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30));
    }

    private static void Tick()
    {
        // Exchange returns the previous value, so only the caller that moves the flag from 0 to 1
        // goes on; the others leave without touching the flag.
        if (Interlocked.Exchange(ref tickRunning, 1) == 1)
        {
            return;
        }

        try
        {
            if (Maintenance.MaintenanceActive)
            {
                return;
            }

            // Each step has its own try, so a failing schedule pass is logged and the Maintenance
            // call after it still runs on the same tick.
            try
            {
                ProcessSchedule();
            }
            catch (Exception ex)
            {
                Log(Resources.StringTable.GetString339() + ex);
            }

            try
            {
                Maintenance.Run();
            }
            catch (Exception ex)
            {
                Log(Resources.StringTable.GetString340() + ex);
            }
        }
        finally
        {
            Interlocked.Exchange(ref tickRunning, 0);
        }
    }

    private static void ProcessSchedule()
    {
        // This connection is held for the whole settings read and the daily send; DrainQueue opens
        // its own connections.
        using var connection = ConnectionProvider.OpenConnection();
        bool enabled;
        string token;
        string chatId;
        string sendTime;
        string reportKeys;
        DateOnly? lastSentOn;
        using (var command = connection.CreateCommand())
        {
            command.CommandText = Resources.StringTable.GetString341();
            using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
            // With no settings row the tick does nothing more, not even a drain.
            if (!reader.Read())
                return;

            enabled = reader.GetBoolean(0);
            token = reader.IsDBNull(1) ? Resources.StringTable.GetString116() : reader.GetString(1);
            chatId = reader.IsDBNull(2) ? Resources.StringTable.GetString116() : reader.GetString(2);
            sendTime = reader.IsDBNull(3) ? Resources.StringTable.GetString234() : reader.GetString(3);
            lastSentOn = reader.IsDBNull(4) ? null : reader.GetFieldValue<DateOnly>(4);
            // Comma-separated report keys; it is read without a null check, unlike the columns
            // above.
            reportKeys = reader.GetString(5);
        }

        // A zero-length token or chat id ends the pass before the daily send and before the drain,
        // so staged rows wait until both are set.
        if (token.Length == 0 || chatId.Length == 0)
        {
            return;
        }

        if (enabled && TimeOnly.TryParse(sendTime, out var sendAt))
        {
            var now = DateTime.Now;
            var today = DateOnly.FromDateTime(now);
            // Example: with a send time of 08:30, a tick at 08:29:50 skips; the tick at 08:30:20
            // queues the report if the stored last-sent date is not today. A disabled schedule or
            // an unparsable time skips only this block.
            if (lastSentOn != today && TimeOnly.FromDateTime(now) >= sendAt)
            {
                // Splitting with both options turns "a, b,,c" into the keys a, b and c.
                var messages = ReportsService.BuildTelegramMessagesForKeys(reportKeys.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                RunDailySend(connection, today, messages);
            }
        }

        // Runs on every tick, so rows left by an earlier failed drain are retried even when no
        // report is due today.
        var result = DrainQueue(token, chatId);
        if (!result.Success && result.Error.Length > 0)
            Log(Resources.StringTable.GetString342() + chatId + Resources.StringTable.GetString343() + result.Error);
    }

    /// <summary>
    /// Queues ad-hoc messages under a fresh GUID batch id with no run date, outside any
    /// transaction, then drains at once. Success needs both a clean drain and zero pending rows: if
    /// another drain holds the flag, DrainQueue reports success with its pending count, and this
    /// returns false with that count.
    /// </summary>
    internal static (bool Success, int Sent, int Pending, string Error) QueueAndSend(string token, string chatId, IEnumerable<string> messages)
    {
        var batchId = Resources.StringTable.GetString344() + Guid.NewGuid().ToString(Resources.StringTable.GetString345());
        using (var connection = ConnectionProvider.OpenConnection())
            StageMessages(connection, null, batchId, messages, null);
        var result = DrainQueue(token, chatId);
        return (result.Success && result.Pending == 0, result.Sent, result.Pending, result.Error);
    }

    private static void RunDailySend(NpgsqlConnection connection, DateOnly sentOn, IEnumerable<string> messages)
    {
        // Staging every chunk and running the dated command share one transaction, so a failure
        // rolls back all of them together and leaves the day unsent for the next tick.
        using var transaction = connection.BeginTransaction();
        // The batch id is derived from the run date, so every chunk queued for one day shares the
        // same id.
        var batchId = Resources.StringTable.GetString346() + sentOn.ToString(Resources.StringTable.GetString196());
        StageMessages(connection, sentOn, batchId, messages, transaction);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = Resources.StringTable.GetString347();
        command.Parameters.AddWithValue(Resources.StringTable.GetString348(), sentOn);
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    private static void StageMessages(NpgsqlConnection connection, DateOnly? runDate, string batchId, IEnumerable<string> messages, NpgsqlTransaction transaction = null)
    {
        // The sequence counts across all messages of the batch: two messages split into 2 and 3
        // chunks get sequences 0–1 and 2–4, which keeps their order.
        var sequence = 0;
        foreach (var message in messages)
        {
            foreach (var chunk in SplitMessage(message, 3800))
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = Resources.StringTable.GetString349();
                command.Parameters.AddWithValue(Resources.StringTable.GetString350(), batchId);
                // Typed explicitly as a date so a DBNull for ad-hoc batches still binds with a
                // known type.
                command.Parameters.Add(Resources.StringTable.GetString348(), NpgsqlDbType.Date).Value = runDate.HasValue ? runDate.Value : DBNull.Value;
                command.Parameters.AddWithValue(Resources.StringTable.GetString351(), sequence++);
                command.Parameters.AddWithValue(Resources.StringTable.GetString323(), chunk);
                command.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Works through the queue one row at a time. A short-lived connection reads the next row, the
    /// HTTP post runs with no connection open, and a second connection records the outcome. Every
    /// row except the one that fails is marked as sent.
    /// </summary>
    private static (bool Success, int Sent, int Pending, string Error) DrainQueue(string token, string chatId)
    {
        if (Interlocked.Exchange(ref drainRunning, 1) == 1)
        {
            // A concurrent drain is already sending, so this call reports success with nothing
            // sent and only the current pending count.
            return (true, 0, CountPending(), Resources.StringTable.GetString116());
        }

        var sent = 0;
        try
        {
            while (true)
            {
                long id;
                string text;
                using (var connection = ConnectionProvider.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = Resources.StringTable.GetString352();
                    using var reader = command.ExecuteReader(System.Data.CommandBehavior.Default);
                    // With no row left the loop ends, which is the only way to reach the purge
                    // below.
                    if (!reader.Read())
                        break;
                    id = reader.GetInt64(0);
                    text = reader.GetString(1);
                }

                var (ok, error) = PostJson(token, chatId, text);
                using (var connection = ConnectionProvider.OpenConnection())
                using (var command = connection.CreateCommand())
                {
                    if (ok)
                    {
                        command.CommandText = Resources.StringTable.GetString353();
                        sent++;
                    }
                    else
                    {
                        command.CommandText = Resources.StringTable.GetString354();
                        command.Parameters.AddWithValue(Resources.StringTable.GetString108(), error);
                    }

                    command.Parameters.AddWithValue(Resources.StringTable.GetString128(), id);
                    command.ExecuteNonQuery();
                    // Stopping on the first failure keeps later chunks from overtaking the failed
                    // one; the error text returned is the same one stored on its row.
                    if (!ok)
                        return (false, sent, CountPending(), error);
                }
            }

            PurgeDelivered();
            return (true, sent, 0, Resources.StringTable.GetString116());
        }
        finally
        {
            Interlocked.Exchange(ref drainRunning, 0);
        }
    }

    private static int CountPending()
    {
        using var connection = ConnectionProvider.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = Resources.StringTable.GetString355();
        // The null-coalescing covers a null scalar; a non-null result is unboxed straight to int.
        return (int)(command.ExecuteScalar() ?? 0);
    }

    private static void PurgeDelivered()
    {
        using var connection = ConnectionProvider.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = Resources.StringTable.GetString356();
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Sends directly without the queue, so nothing is stored or retried. Sent counts chunks
    /// delivered before the first failure, for example 4 when the fifth chunk fails.
    /// </summary>
    internal static (bool Success, string Error, int Sent) TrySendBatches(string token, string chatId, IEnumerable<string> messages)
    {
        var sent = 0;
        foreach (var message in messages)
        {
            foreach (var chunk in SplitMessage(message, 3800))
            {
                var (ok, error) = PostJson(token, chatId, chunk);
                if (!ok)
                    return (false, error, sent);
                sent++;
            }
        }

        return (true, Resources.StringTable.GetString116(), sent);
    }

    /// <summary>
    /// Splits on line breaks and packs whole lines into chunks of at most chunkSize characters,
    /// cutting only lines that are longer than that. Example with chunkSize 10 and
    /// "abc\ndefghijklmno\nxy": "abc" is flushed, "defghijklm" is cut off, and "no" and "xy" are
    /// packed into the last chunk.
    /// </summary>
    private static IEnumerable<string> SplitMessage(string text, int chunkSize = 3800)
    {
        // Text that already fits, including empty text, is yielded unchanged as a single chunk.
        if (text.Length <= chunkSize)
        {
            yield return text;
            yield break;
        }

        var buffer = new StringBuilder();
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine;
            while (line.Length > chunkSize)
            {
                // Lines already in the buffer are flushed first so the hard-cut piece does not
                // jump ahead of them.
                if (buffer.Length > 0)
                {
                    yield return buffer.ToString().TrimEnd();
                    buffer.Clear();
                }

                yield return line.Substring(0, chunkSize);
                line = line.Substring(chunkSize);
            }

            // The +1 allows for the line break that joins this line to the buffer.
            if (buffer.Length > 0 && buffer.Length + line.Length + 1 > chunkSize)
            {
                yield return buffer.ToString().TrimEnd();
                buffer.Clear();
            }

            // AppendLine adds the platform line break; the TrimEnd on each flush removes the
            // trailing one.
            buffer.AppendLine(line);
        }

        if (buffer.Length > 0)
            yield return buffer.ToString().TrimEnd();
    }

    internal static (bool Success, string Error) PostJson(string token, string chatId, string text)
    {
        try
        {
            var url = Resources.StringTable.GetString357() + token + Resources.StringTable.GetString358();
            // The anonymous type serializes to a JSON object with chat_id and text properties.
            var json = JsonSerializer.Serialize(new { chat_id = chatId, text = text });
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(json, Encoding.UTF8, Resources.StringTable.GetString359())
            };
            using var response = http.Send(request);
            // The body is read before the status check because it becomes the error text when the
            // post fails.
            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (response.IsSuccessStatusCode)
                return (true, Resources.StringTable.GetString116());

            var error = body;
            // If the body is JSON with a description property, that text replaces the raw body; a
            // body that is not JSON is kept as it is.
            try
            {
                using var document = JsonDocument.Parse(body);
                if (document.RootElement.TryGetProperty(Resources.StringTable.GetString360(), out var description))
                    error = description.GetString() ?? body;
            }
            catch (JsonException)
            {
            }

            return (false, error);
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and other exceptions become a failed result with the
            // exception message, so callers never see an exception from here.
            return (false, ex.Message);
        }
    }

    internal static (bool Success, string ChatId, string ChatTitle, string Error) FetchStatus(string token)
    {
        try
        {
            var url = Resources.StringTable.GetString357() + token + Resources.StringTable.GetString361();
            using var response = http.Send(new HttpRequestMessage(HttpMethod.Get, url));
            using var document = JsonDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            var root = document.RootElement;
            // The response body must have a true ok flag; otherwise its description, or a fixed
            // string-table message, is returned as the error.
            if (!root.TryGetProperty(Resources.StringTable.GetString362(), out var ok) || !ok.GetBoolean())
            {
                var description = root.TryGetProperty(Resources.StringTable.GetString360(), out var descriptionElement) ? descriptionElement.GetString() : null;
                return (false, Resources.StringTable.GetString116(), Resources.StringTable.GetString116(), description ?? Resources.StringTable.GetString363());
            }

            if (!root.TryGetProperty(Resources.StringTable.GetString364(), out var results) || results.GetArrayLength() == 0)
                return (false, Resources.StringTable.GetString116(), Resources.StringTable.GetString116(), Resources.StringTable.GetString365());

            // The last element of the results array is the newest update, so the chat comes from
            // the most recent message or post.
            var latest = results[results.GetArrayLength() - 1];
            JsonElement chat;
            if (latest.TryGetProperty(Resources.StringTable.GetString323(), out var message) && message.TryGetProperty(Resources.StringTable.GetString366(), out var messageChat))
            {
                chat = messageChat;
            }
            else if (latest.TryGetProperty(Resources.StringTable.GetString367(), out var post) && post.TryGetProperty(Resources.StringTable.GetString366(), out var postChat))
            {
                chat = postChat;
            }
            else
            {
                return (false, Resources.StringTable.GetString116(), Resources.StringTable.GetString116(), Resources.StringTable.GetString368());
            }

            // GetProperty throws if the chat has no id; the outer catch turns that into a failed
            // result.
            var id = chat.GetProperty(Resources.StringTable.GetString128()).GetInt64().ToString();
            string title;
            // For chats whose type matches this value, the title is built from the non-blank first
            // and last names joined by a separator; other chats use their title property.
            if ((chat.TryGetProperty(Resources.StringTable.GetString369(), out var type) ? type.GetString() : Resources.StringTable.GetString116()) == Resources.StringTable.GetString370())
            {
                var firstName = chat.TryGetProperty(Resources.StringTable.GetString371(), out var firstElement) ? firstElement.GetString() : null;
                var lastName = chat.TryGetProperty(Resources.StringTable.GetString372(), out var lastElement) ? lastElement.GetString() : null;
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(firstName))
                    parts.Add(firstName);
                if (!string.IsNullOrWhiteSpace(lastName))
                    parts.Add(lastName);
                title = string.Join(Resources.StringTable.GetString373(), parts);
            }
            else
            {
                title = chat.TryGetProperty(Resources.StringTable.GetString374(), out var titleElement)
                    ? titleElement.GetString() ?? Resources.StringTable.GetString116()
                    : Resources.StringTable.GetString116();
            }

            // A blank title falls back to the chat id, so callers always get a non-blank label.
            return (true, id, string.IsNullOrWhiteSpace(title) ? id : title, Resources.StringTable.GetString116());
        }
        catch (Exception ex)
        {
            return (false, Resources.StringTable.GetString116(), Resources.StringTable.GetString116(), ex.Message);
        }
    }

    private static void Log(string message)
    {
        try
        {
            // Entries are appended to a file in the application's base directory, each one
            // prefixed with the local time.
            var path = Path.Combine(AppContext.BaseDirectory, Resources.StringTable.GetString375());
            File.AppendAllText(path, DateTime.Now.ToString(Resources.StringTable.GetString110()) + Resources.StringTable.GetString373() + message + Resources.StringTable.GetString115());
        }
        catch
        {
        }
    }
}
