/*
 * Decides whether the store may run by checking a licence key with a remote service and caching
 * the result in a DPAPI-protected file bound to a hash of this machine. ActivateAsync posts the
 * key and machine id, and retries once on a transport failure. On success it rewrites the file
 * with the server's time. On a rejection it sets a process-wide flag and marks the file. The
 * startup check treats a connectivity failure as active only while the last good check is inside
 * the grace window, and the runtime check reads only the flag and the file. After
 * StartNetworkWatch, timer ticks and network-up events refresh through one shared instance, with
 * at most one refresh running at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ElroRia;
using Persistence;
using Resources;
using Npgsql;

namespace ElroRia
{
    public sealed class LicenseService
    {
        private const string ProductCode = "CSTORE";
        /// <summary>
        /// Longest time after the last server-confirmed validation that the stored licence still
        /// counts as valid. For example, a record validated 29 days ago passes, but one validated
        /// 31 days ago fails in both the startup and the runtime checks.
        /// </summary>
        private static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(30);
        /// <summary>
        /// Allowed difference between the server's timestamp and the local clock, so a slightly
        /// fast server clock does not void a fresh record.
        /// </summary>
        private static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Used both as the first delay and as the period of the heartbeat timer, so the first
        /// background refresh comes 30 seconds after StartNetworkWatch.
        /// </summary>
        private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);
        /// <summary>
        /// The single instance used by the background refresh path. Instances made through the
        /// public constructor share only the static fields below with it, not _lastActivationState.
        /// </summary>
        private static readonly Lazy<LicenseService> SharedValue = new(() => new LicenseService());
        /// <summary>
        /// Extra DPAPI entropy. The same bytes must be passed to Protect and Unprotect, or stored
        /// files can no longer be read.
        /// </summary>
        private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes(StringTable.GetString325());
        private static readonly System.Text.Json.JsonSerializerOptions StoredJsonOptions = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
        private static readonly System.Text.Json.JsonSerializerOptions ResultJsonOptions = new()
        {
            PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
        };
        /// <summary>
        /// Held in a static field so the timer is not garbage-collected while the process runs.
        /// </summary>
        private static System.Threading.Timer? _heartbeatTimer;
        /// <summary>
        /// The three int flags are used through Interlocked and Volatile as booleans (0 or 1), so
        /// timer threads and callers can share them without locks.
        /// </summary>
        private static int _heartbeatStarted;
        private static int _validationInProgress;
        /// <summary>
        /// Set to 1 whenever the server answers that the licence is not active, and cleared only by
        /// a later successful activation. While it is set, the runtime check fails and the startup
        /// check skips the offline fallback.
        /// </summary>
        private static int _licenseRejected;
        private readonly System.Net.Http.HttpClient _httpClient = CreateHttpClient();
        private readonly LicenseKeyLoader _keyLoader = new LicenseKeyLoader();
        /// <summary>
        /// Outcome kind of the most recent ActivateAsync on this instance.
        /// ValidateStoredLicenseCore reads it right after activation to tell connectivity failures
        /// from rejections.
        /// </summary>
        private LicenseState _lastActivationState;

        public LicenseService()
        {
            // Runs on every construction, including the shared instance's, so the log is filtered
            // each time an instance is created.
            EnforceLogRetention();
        }

        /// <summary>
        /// Synchronous licence check used by the launch host before loading UI.
        /// Must be called off the Qt UI thread because it may contact the licence service.
        /// </summary>
        public string ValidateStoredLicense()
        {
            return SerializeResult(ValidateStoredLicenseCore());
        }

        /// <summary>
        /// Synchronously activates a licence key and returns JSON.
        /// </summary>
        public string Activate(string licenseKey)
        {
            // Blocks the caller until the network call finishes. A successful key replaces the
            // stored record, and a rejected key sets the process-wide rejection flag.
            return SerializeResult(ActivateAsync(licenseKey).GetAwaiter().GetResult());
        }

        /// <summary>
        /// Returns the current machine identifier.
        /// </summary>
        public string GetMachineId()
        {
            return BuildMachineId();
        }

        /// <summary>
        /// Returns whether the running store may continue to operate.
        /// This never contacts the server; it only evaluates the locally stored licence.
        /// </summary>
        public string GetRuntimeLicenseState()
        {
            return SerializeResult(GetRuntimeLicenseResult());
        }

        internal static void StartNetworkWatch()
        {
            // Only the first call subscribes and creates the timer. Later calls return at once, so
            // events and timers never pile up.
            if (Interlocked.Exchange(ref _heartbeatStarted, 1) != 0)
                return;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _heartbeatTimer = new System.Threading.Timer(OnTimerTick, null, HeartbeatInterval, HeartbeatInterval);
        }

        private static void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs args)
        {
            if (args.IsAvailable)
                TriggerValidation();
        }

        private static void OnTimerTick(object? state)
        {
            TriggerValidation();
        }

        private static void TriggerValidation()
        {
            // Drops the trigger if a refresh is already running, so overlapping timer ticks and
            // network events never run two refreshes at once.
            if (Interlocked.CompareExchange(ref _validationInProgress, 1, 0) != 0)
                return;

            // Fire-and-forget. The finally block resets the flag even if the refresh throws,
            // otherwise every later tick would be skipped.
            _ = Task.Run(async () =>
            {
                try
                {
                    await SharedValue.Value.RefreshAsync();
                }
                finally { Interlocked.Exchange(ref _validationInProgress, 0); }
            });
        }

        /// <summary>
        /// Both paths live in the same per-user application-data folder, so the licence file and
        /// its diagnostic log sit side by side.
        /// </summary>
        private string LicenseFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString289(), StringTable.GetString290(), StringTable.GetString291());

        private string LogFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString289(), StringTable.GetString290(), StringTable.GetString292());

        /// <summary>
        /// Startup path. A missing, foreign or empty record fails without any network call.
        /// Otherwise the server is always asked, and the cached record matters only when that
        /// request cannot complete.
        /// </summary>
        private LicenseResult ValidateStoredLicenseCore()
        {
            StoredLicense? stored = ReadStoredLicense();
            if (stored is null)
                return new LicenseResult(false, StringTable.GetString293());
            if (!string.Equals(stored.ProductCode, StringTable.GetString290(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(stored.MachineId, BuildMachineId(), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(stored.LicenseKey))
                return new LicenseResult(false, StringTable.GetString294());
            // The fallback is allowed only while the last good validation is inside the grace
            // window and no rejection is recorded in the file or in memory. A rejected or expired
            // record goes straight to an activation whose failure is final.
            if (IsWithinOfflineGrace(stored.LastValidation) && !stored.ServerRejected
                && Volatile.Read(ref _licenseRejected) == 0)
            {
                LicenseResult cachedResult = ActivateAsync(stored.LicenseKey).GetAwaiter().GetResult();
                if (cachedResult.Active) return cachedResult;
                // Only an actual connectivity failure falls back to cache. If the server found the licence
                // invalid, we must lock immediately and must not keep a stale grace-period valid state.
                if (_lastActivationState != LicenseState.Blocked) return cachedResult;
                // Reached only when activation ended in Blocked (timeout or transport failure with
                // no HTTP status), so the cached record is reported as active.
                return new LicenseResult(true, StringTable.GetString295());
            }
            return ActivateAsync(stored.LicenseKey).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Never contacts the server. The in-memory rejection flag is checked first, so a rejection
        /// seen earlier in this process locks the store even if writing the file failed.
        /// </summary>
        private LicenseResult GetRuntimeLicenseResult()
        {
            if (Volatile.Read(ref _licenseRejected) != 0)
                return new LicenseResult(false, StringTable.GetString296());

            StoredLicense? stored = ReadStoredLicense();
            if (stored is null) return new LicenseResult(false, StringTable.GetString293());
            if (!string.Equals(stored.ProductCode, StringTable.GetString290(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(stored.MachineId, BuildMachineId(), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(stored.LicenseKey))
                return new LicenseResult(false, StringTable.GetString297());
            if (stored.ServerRejected) return new LicenseResult(false, StringTable.GetString298());
            if (!IsWithinOfflineGrace(stored.LastValidation))
                return new LicenseResult(false, StringTable.GetString299());
            return new LicenseResult(true, StringTable.GetString300());
        }

        /// <summary>
        /// Background refresh. A missing or mismatched record is ignored quietly, and the
        /// activation result is discarded. Only its side effects matter: the rewritten file, the
        /// rejection flag and the log entry.
        /// </summary>
        private async Task RefreshAsync()
        {
            StoredLicense? stored = ReadStoredLicense();
            if (stored is null
                || !string.Equals(stored.ProductCode, StringTable.GetString290(), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(stored.MachineId, BuildMachineId(), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(stored.LicenseKey))
                return;
            await ActivateAsync(stored.LicenseKey);
        }

        private async Task<LicenseResult> ActivateAsync(string licenseKey)
        {
            // Reset first so a state left by an earlier call is never read as this call's outcome.
            // The success path leaves it Idle.
            _lastActivationState = LicenseState.Idle;
            if (string.IsNullOrWhiteSpace(licenseKey))
                return Fail(StringTable.GetString1265(), LicenseState.Failed);
            Uri? server = null;
            try
            {
                server = LicenseEndpoint.GetEndpoint();
                var client = new LicenseApiClient(_httpClient, _keyLoader.LoadKey());
                // One 10-second budget covers both the first attempt and the retry, because the
                // client itself has no timeout.
                using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(10));

                var result = await PostWithRetryAsync(
                    client,
                    server,
                    licenseKey.Trim(),
                    BuildMachineId(),
                    timeout.Token);

                // Inability to reach the licensing service is not the same as an invalid licence.
                // Connectivity failures are handled by a retry and cached-grace logic.
                if (!result.Active)
                {
                    // The process-wide flag is set even when the key differs from the stored one,
                    // while MarkLicenseRejectedAsync changes the file only for a matching record.
                    Interlocked.Exchange(ref _licenseRejected, 1);
                    await MarkLicenseRejectedAsync(licenseKey.Trim());
                    var status = MapResultStatus(result.Status);
                    await LogFailureAsync(server, StringTable.GetString1266(), status);
                    return Fail(status, LicenseState.Failed);
                }

                // LastValidation comes from the server's clock when it parses, so the grace window
                // is measured from server time. The new record has ServerRejected false, which
                // clears an earlier rejection.
                await SaveStoredAsync(new StoredLicense(licenseKey.Trim(), BuildMachineId(), StringTable.GetString290(), ParseServerTime(result.ServerTime)));
                Interlocked.Exchange(ref _licenseRejected, 0);
                // The diagnostic log also records successful activations.
                await LogFailureAsync(server, StringTable.GetString1267(), StringTable.GetString116());
                return new LicenseResult(true, StringTable.GetString1268());
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                await LogFailureAsync(server, StringTable.GetString1272(), StringTable.GetString1273());
                return Fail(StringTable.GetString1274(), LicenseState.Errored);
            }
            catch (FormatException)
            {
                await LogFailureAsync(server, StringTable.GetString1272(), StringTable.GetString1275());
                return Fail(StringTable.GetString1276(), LicenseState.Errored);
            }
            catch (InvalidOperationException)
            {
                await LogFailureAsync(server, StringTable.GetString1272(), StringTable.GetString1277());
                return Fail(StringTable.GetString1278(), LicenseState.Errored);
            }
            catch (TaskCanceledException)
            {
                // Raised when the 10-second token cancels, so a slow or unreachable service counts
                // as a connectivity failure (Blocked).
                await LogFailureAsync(server, StringTable.GetString1272(), StringTable.GetString1279());
                return Fail(StringTable.GetString1280(), LicenseState.Blocked);
            }
            catch (System.Net.Http.HttpRequestException ex)
            {
                await LogFailureAsync(server, StringTable.GetString1272(), ex.StatusCode.HasValue ? StringTable.GetString1282() : StringTable.GetString1281());
                // An exception carrying an HTTP status means the service answered with an error,
                // which is Errored and gets no offline fallback. Without a status it is a
                // transport failure, which is Blocked.
                return ex.StatusCode.HasValue
                    ? Fail(StringTable.GetString1284(), LicenseState.Errored)
                    : Fail(StringTable.GetString1283(), LicenseState.Blocked);
            }
            catch (System.IO.IOException)
            {
                // File errors, for example while saving the record, and any other exception end
                // here without a log entry.
                return Fail(StringTable.GetString1269(), LicenseState.Errored);
            }
            catch (UnauthorizedAccessException)
            {
                return Fail(StringTable.GetString1270(), LicenseState.Errored);
            }
            catch
            {
                return Fail(StringTable.GetString1271(), LicenseState.Errored);
            }
        }

        /// <summary>
        /// The loop runs at most twice. The first HttpRequestException is swallowed and retried. A
        /// second one, or any failure once the token has cancelled, propagates to ActivateAsync's
        /// handlers.
        /// </summary>
        private async Task<LicenseResponse> PostWithRetryAsync(
            LicenseApiClient client,
            Uri server,
            string licenseKey,
            string machineId,
            System.Threading.CancellationToken cancellationToken)
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    return await client.PostAsync(
                        server,
                        licenseKey,
                        StringTable.GetString290(),
                        machineId,
                        Environment.MachineName,
                        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? StringTable.GetString1285(),
                        cancellationToken);
                }
                catch (System.Net.Http.HttpRequestException) when (attempt == 0 && !cancellationToken.IsCancellationRequested)
                {
                    // A first transport failure is retried once.
                }
            }
        }

        /// <summary>
        /// Joins machine name, registry value, system directory and a string-table value, then
        /// hashes them with SHA-256 into 64 uppercase hex characters. Any change to one of these
        /// inputs makes existing stored records and their hash comparisons fail.
        /// </summary>
        private string BuildMachineId()
        {
            var separator = StringTable.GetString301();
            var raw = string.Join(separator, new[] { Environment.MachineName, NormalizeUpn(), Environment.SystemDirectory, StringTable.GetString290() });
            return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
        }

        private static string NormalizeUpn()
        {
            // Off Windows the machine name stands in for the registry value, so it appears twice
            // in the hashed input.
            if (!OperatingSystem.IsWindows()) return Environment.MachineName;
            try
            {
                // A missing value or a failed registry read yields an empty string, which still
                // produces a stable id as long as the read keeps failing.
                return Microsoft.Win32.Registry.GetValue(StringTable.GetString302(), StringTable.GetString303(), null)?.ToString()?.Trim() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns null for a missing file, a missing or blank envelope property, and any parse,
        /// decrypt, base64, IO or platform error. Each of these reaches the callers as "no
        /// licence".
        /// </summary>
        private StoredLicense? ReadStoredLicense()
        {
            try
            {
                if (!File.Exists(LicenseFilePath))
                    return null;

                // Off Windows DPAPI is unavailable. The exception thrown here is caught below and
                // logged, so the method returns null.
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException();

                // The file is an outer JSON envelope whose one property holds base64 DPAPI
                // ciphertext. The ciphertext decrypts to a second JSON object with the record
                // fields.
                using var protectedEnvelope = System.Text.Json.JsonDocument.Parse(
                    File.ReadAllText(LicenseFilePath));

                if (!protectedEnvelope.RootElement.TryGetProperty(StringTable.GetString304(), out var protectedLicenseElement))
                    return null;

                var protectedLicense = protectedLicenseElement.GetString();

                if (string.IsNullOrWhiteSpace(protectedLicense))
                    return null;

                var decrypted = UnprotectStoredBytes(Convert.FromBase64String(protectedLicense));

                using var document = System.Text.Json.JsonDocument.Parse(decrypted);
                var root = document.RootElement;

                // A missing or non-string required field throws JsonException inside
                // GetRequiredString, which the filter below turns into null.
                return new StoredLicense
                {
                    LicenseKey = GetRequiredString(root, StringTable.GetString305()),
                    MachineId = GetRequiredString(root, StringTable.GetString306()),
                    ProductCode = GetRequiredString(root, StringTable.GetString307()),
                    LastValidation = GetRequiredString(root, StringTable.GetString308()),
                    ServerRejected = GetOptionalBoolean(root, StringTable.GetString309())
                };
            }
            catch (Exception ex) when (
                ex is System.Text.Json.JsonException ||
                ex is IOException ||
                ex is UnauthorizedAccessException ||
                ex is System.Security.Cryptography.CryptographicException ||
                ex is FormatException ||
                ex is PlatformNotSupportedException)
            {
                // Waits on the async log write, so a read failure is logged before null is
                // returned.
                LogFailureAsync(
                    LicensingServer(),
                    StringTable.GetString310(),
                    ex.GetType().Name).GetAwaiter().GetResult();

                return null;
            }
        }

        /// <summary>
        /// Writes always use LocalMachine scope with the shared entropy. Files written under
        /// CurrentUser scope can still be read because of the fallback in UnprotectStoredBytes.
        /// </summary>
        private async Task SaveStoredAsync(StoredLicense licenseInformation)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();

            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            // Dictionary keys are written exactly as given, because the naming policy applies only
            // to object properties. The keys must match the names ReadStoredLicense looks up.
            var protectedBytes = ProtectedData.Protect(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object?>
            {
                [StringTable.GetString305()] = licenseInformation.LicenseKey,
                [StringTable.GetString306()] = licenseInformation.MachineId,
                [StringTable.GetString307()] = licenseInformation.ProductCode,
                [StringTable.GetString308()] = licenseInformation.LastValidation,
                [StringTable.GetString309()] = licenseInformation.ServerRejected
            }, StoredJsonOptions), ProtectionEntropy, DataProtectionScope.LocalMachine);

            await AtomicFileWriter.WriteAllTextAtomic(LicenseFilePath, System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string>
            {
                [StringTable.GetString304()] = Convert.ToBase64String(protectedBytes)
            }, StoredJsonOptions));
        }

        /// <summary>
        /// Only a record matching this exact trimmed key (ordinal), the product value and this
        /// machine is marked. An unreadable file gives null here, so nothing is written.
        /// </summary>
        private async Task MarkLicenseRejectedAsync(string licenseKey)
        {
            var stored = ReadStoredLicense();
            if (stored is not null && string.Equals(stored.LicenseKey, licenseKey, StringComparison.Ordinal)
                && string.Equals(stored.ProductCode, StringTable.GetString290(), StringComparison.OrdinalIgnoreCase)
                && string.Equals(stored.MachineId, BuildMachineId(), StringComparison.OrdinalIgnoreCase))
            {
                stored.ServerRejected = true;
                await SaveStoredAsync(stored);
            }
        }

        private static byte[] UnprotectStoredBytes(byte[] protectedData)
        {
            try
            {
                // Tries machine scope first, then user scope, so files protected under either
                // scope can be read. If both fail, the CryptographicException reaches
                // ReadStoredLicense.
                return ProtectedData.Unprotect(protectedData, ProtectionEntropy, DataProtectionScope.LocalMachine);
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                return ProtectedData.Unprotect(protectedData, ProtectionEntropy, DataProtectionScope.CurrentUser);
            }
        }

        private static string GetRequiredString(System.Text.Json.JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var property) ||
                property.ValueKind != System.Text.Json.JsonValueKind.String)
            {
                throw new System.Text.Json.JsonException(
                    StringTable.GetString311() + propertyName);
            }

            // An explicit JSON string is never null here, so the fallback only guards the nullable
            // return type.
            return property.GetString() ?? string.Empty;
        }

        private static bool GetOptionalBoolean(System.Text.Json.JsonElement root, string propertyName)
        {
            // Anything other than a literal JSON true, including a missing property, "true" as a
            // string or 1, reads as false.
            return root.TryGetProperty(propertyName, out var property) &&
                   property.ValueKind == System.Text.Json.JsonValueKind.True;
        }

        /// <summary>
        /// An unparseable value counts as outside grace. A timestamp more than 5 minutes in the
        /// future also fails. For example, a record 3 minutes ahead gives an elapsed time of minus
        /// 3 minutes, which is within tolerance, while 31 days past fails.
        /// </summary>
        private static bool IsWithinOfflineGrace(string value)
        {
            if (!TryParseServerInstant(value, out var last)) return false;
            var now = DateTimeOffset.UtcNow;
            if (last > now + ClockSkewTolerance) return false;
            var elapsed = now - last;
            return elapsed >= -ClockSkewTolerance && elapsed <= OfflineGrace;
        }

        /// <summary>
        /// Normalises the server time to UTC in the string-table format. If the server's value does
        /// not parse, the local UTC clock is used instead.
        /// </summary>
        private static string ParseServerTime(string serverTime)
        {
            return TryParseServerInstant(serverTime, out var instant)
                ? instant.UtcDateTime.ToString(StringTable.GetString110(), CultureInfo.InvariantCulture)
                : DateTimeOffset.UtcNow.UtcDateTime.ToString(StringTable.GetString110(), CultureInfo.InvariantCulture);
        }

        private static bool TryParseServerInstant(string? value, out DateTimeOffset instant)
        {
            // AssumeUniversal reads offset-less text as UTC, and the result is then converted to
            // UTC so later comparisons with UtcNow are consistent.
            if (!string.IsNullOrWhiteSpace(value)
                && DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out instant))
            {
                instant = instant.ToUniversalTime();
                return true;
            }
            instant = default;
            return false;
        }

        private static HttpClient CreateHttpClient()
        {
            var handler = new System.Net.Http.HttpClientHandler()
            {
                CheckCertificateRevocationList = true,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13,
            };
            // An infinite client timeout leaves the per-request cancellation token as the only
            // time limit. The handler checks certificate revocation and allows only TLS 1.2 and
            // 1.3.
            return new System.Net.Http.HttpClient(handler) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        }

        /// <summary>
        /// Used for successes as well as failures. Every exception is swallowed, so a logging
        /// failure never changes a licence result.
        /// </summary>
        private async Task LogFailureAsync(Uri? server, string failureCode, string detail)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
                // GetLeftPart(UriPartial.Path) drops any query string and fragment from the
                // endpoint before it is logged.
                string serverText = server == null ? StringTable.GetString1286() : server.GetLeftPart(UriPartial.Path);
                string entry = string.Concat(
                    StringTable.GetString1261(),
                    DateTimeOffset.Now.ToString(StringTable.GetString110()),
                    StringTable.GetString1262(),
                    serverText,
                    StringTable.GetString373(),
                    StringTable.GetString1287(),
                    SanitizeLogValue(failureCode),
                    StringTable.GetString1264(),
                    SanitizeLogValue(detail));
                await File.AppendAllTextAsync(LogFilePath, entry + Environment.NewLine);
            }
            catch
            {
                // Licence failure handling must never create a second failure.
                // Diagnostics are intentionally best-effort.
            }
        }

        /// <summary>
        /// Rewrites the log keeping only lines that pass IsLicenseLogLine. Any line without all the
        /// expected markers is removed. Errors are ignored.
        /// </summary>
        private void EnforceLogRetention()
        {
            try
            {
                if (!File.Exists(LogFilePath)) return;
                var retained = File.ReadAllLines(LogFilePath)
                    .Where(IsLicenseLogLine)
                    .ToArray();
                File.WriteAllLines(LogFilePath, retained);
            }
            catch
            {
                // Log retention must never affect licensing or store UI.
            }
        }

        private static bool IsLicenseLogLine(string line)
        {
            // A line is kept only if it starts with the entry prefix and contains each of the
            // three other markers, all compared ordinally.
            return line.StartsWith(StringTable.GetString1261(), StringComparison.Ordinal)
                && line.Contains(StringTable.GetString1262(), StringComparison.Ordinal)
                && line.Contains(StringTable.GetString1263(), StringComparison.Ordinal)
                && line.Contains(StringTable.GetString1264(), StringComparison.Ordinal);
        }

        private static string SanitizeLogValue(string value)
        {
            // Keep each diagnostic entry on one line.
            return value.Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Used only for logging, so a failing endpoint lookup becomes a null server and the log
        /// shows the placeholder text.
        /// </summary>
        private static Uri? LicensingServer()
        {
            try { return LicenseEndpoint.GetEndpoint(); }
            catch { return null; }
        }

        /// <summary>
        /// Trims and lowercases the server's status, then sorts it into one of three message
        /// groups. A null or unrecognised status gets the fourth, default message.
        /// </summary>
        private static string MapResultStatus(string? status)
        {
            var normalized = status?.Trim().ToLowerInvariant();
            if (normalized == StringTable.GetString312() || normalized == StringTable.GetString313()
                || normalized == StringTable.GetString314() || normalized == StringTable.GetString315())
                return StringTable.GetString319();
            if (normalized == StringTable.GetString316())
                return StringTable.GetString320();
            if (normalized == StringTable.GetString317() || normalized == StringTable.GetString318())
                return StringTable.GetString321();
            return StringTable.GetString322();
        }

        /// <summary>
        /// Records the outcome kind on the instance before returning, because
        /// ValidateStoredLicenseCore inspects it right after the call.
        /// </summary>
        private LicenseResult Fail(string message, LicenseState state)
        {
            _lastActivationState = state;
            return new LicenseResult(false, message);
        }

        private static string SerializeResult(LicenseResult result)
        {
            // Two of the keys both carry Active, so callers reading either key get the same value.
            return System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                [StringTable.GetString107()] = result.Active,
                [StringTable.GetString166()] = result.Active,
                [StringTable.GetString323()] = result.Message,
                [StringTable.GetString324()] = StringTable.GetString290()
            }, ResultJsonOptions);
        }
        private sealed record LicenseResult(bool Active, string Message);

        /// <summary>
        /// Blocked means the service could not be reached in time, which allows the cached
        /// fallback. Failed means a rejection or an empty key. Errored covers local, format and
        /// HTTP-status errors. Idle means no failure has been recorded.
        /// </summary>
        private enum LicenseState
        {
            Idle,
            Blocked,
            Failed,
            Errored
        }

        private sealed class StoredLicense
        {
            /// <summary>
            /// Used by the object initializer in ReadStoredLicense. The string properties then
            /// start from the string-table default until they are set.
            /// </summary>
            public StoredLicense()
            {
            }

            /// <summary>
            /// ServerRejected defaults to false, so records built after a successful activation
            /// always come out un-rejected.
            /// </summary>
            public StoredLicense(string licenseKey, string machineId, string productCode, string lastValidation, bool serverRejected = false)
            {
                LicenseKey = licenseKey;
                MachineId = machineId;
                ProductCode = productCode;
                LastValidation = lastValidation;
                ServerRejected = serverRejected;
            }

            [System.Text.Json.Serialization.JsonPropertyName("license_key")]
            public string LicenseKey { get; set; } = StringTable.GetString116();

            [System.Text.Json.Serialization.JsonPropertyName("machine_id")]
            public string MachineId { get; set; } = StringTable.GetString116();

            [System.Text.Json.Serialization.JsonPropertyName("product_code")]
            public string ProductCode { get; set; } = StringTable.GetString116();

            [System.Text.Json.Serialization.JsonPropertyName("last_validation")]
            public string LastValidation { get; set; } = StringTable.GetString116();

            [System.Text.Json.Serialization.JsonPropertyName("server_rejected")]
            public bool ServerRejected { get; set; }
        }
    }
}
