/*
 * Serves sign-in and the user-administration screens. Each public method opens its own connection
 * and returns a JSON string from Success or Failure, so callers never receive exceptions. Login
 * and the write methods run their statements in one transaction together with the audit row from
 * LogSecurityEvent, so a change and its log entry commit or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Npgsql;
using NpgsqlTypes;
using Persistence;
using Resources;

namespace ElroRia
{
    /// <summary>
    /// Security identity and RBAC data used by protected screens. Passwords are
    /// accepted only as input; no API exposes a hash.
    /// </summary>
    public sealed class UserAdminService
    {
        /// <summary>
        /// Camel-case naming serializes the anonymous result types as, for example,
        /// {"success":true,"data":{"id":7}} instead of with the C# property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        };
        /// <summary>
        /// Five consecutive wrong passwords trigger a lock of LockoutDuration; the counter is
        /// stored in the database, so it survives restarts.
        /// </summary>
        private const int MaxFailedAttempts = 5;
        private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);

        /// <summary>
        /// On success the data carries the user's id, name, role, branch, must-change-password flag
        /// and permission keys; every exception, including connection errors, collapses into one
        /// generic failure message.
        /// </summary>
        public string Login(string username, string password)
        {
            // Usernames are trimmed and lower-cased here and in SaveUser, so " Admin " and "admin"
            // reach the same row.
            username = (username ?? "").Trim().ToLowerInvariant();
            password = password ?? "";
            if (username.Length == 0 || password.Length == 0) return Failure("Username and password are required");
            try
            {
                using var conn = ConnectionProvider.OpenConnection();
                using var transaction = conn.BeginTransaction();
                long id;
                string name, hash, roleKey, roleName, branchName;
                bool active, mustChangePassword;
                DateTimeOffset? lockedUntil;
                int failedAttempts;
                long branchId;
                // Columns are read by position, so the lookup must keep this order: id, name,
                // hash, active, must-change, lock time, failed count, role key, role name, branch
                // id, branch name; only the lock time may be null.
                using (var find = conn.CreateCommand())
                {
                    find.Transaction = transaction;
                    find.CommandText = StringTable.GetString118();
                    find.Parameters.AddWithValue("@username", username);
                    using var row = find.ExecuteReader();
                    // An unknown username returns the generic message and writes neither a counter
                    // change nor an audit row, since there is no user id to record.
                    if (!row.Read())
                    {
                        row.Close();
                        transaction.Rollback();
                        return Failure("Invalid username or password");
                    }
                    id = row.GetInt64(0);
                    name = row.GetString(1);
                    hash = row.GetString(2);
                    active = row.GetBoolean(3);
                    mustChangePassword = row.GetBoolean(4);
                    lockedUntil = row.IsDBNull(5) ? null : row.GetFieldValue<DateTimeOffset>(5);
                    failedAttempts = row.GetInt32(6);
                    roleKey = row.GetString(7);
                    roleName = row.GetString(8);
                    branchId = row.GetInt64(9);
                    branchName = row.GetString(10);
                }
                // Inactive accounts are refused before the lock and password checks, so their
                // failed-attempt counter never moves.
                if (!active) { transaction.Rollback(); return Failure("Account is inactive"); }
                // A lock time in the past is ignored, so an expired lock needs no clearing before
                // the next attempt; while the lock holds, the password is not checked and no
                // attempt is counted.
                if (lockedUntil is { } activeLockUntil && activeLockUntil > DateTimeOffset.UtcNow)
                {
                    transaction.Rollback();
                    // Remaining time rounds up to whole minutes: 14.2 minutes left shows as 15,
                    // 0.3 as 1; Math.Max keeps it at least 1 if the clock passes the lock between
                    // the two UtcNow readings.
                    var remainingMinutes = Math.Max(1, (int)Math.Ceiling((activeLockUntil - DateTimeOffset.UtcNow).TotalMinutes));
                    return Failure($"{StringTable.GetString122()}{remainingMinutes}{StringTable.GetString123()}");
                }
                if (!PasswordHasher.VerifyPassword(password, hash))
                {
                    // Example: a stored count of 4 gives 5, which reaches MaxFailedAttempts, so
                    // the account locks and the counter resets to 0, giving five fresh attempts
                    // after expiry; a stored 2 just stores 3.
                    var nextAttempts = failedAttempts + 1;
                    using (var record = conn.CreateCommand())
                    {
                        record.Transaction = transaction;
                        if (nextAttempts >= MaxFailedAttempts)
                        {
                            record.CommandText = "UPDATE users SET failed_login_attempts = 0, locked_until = now() + @lockout, updated_at = now() WHERE id = @id";
                            record.Parameters.AddWithValue("@lockout", LockoutDuration);
                        }
                        else
                        {
                            record.CommandText = "UPDATE users SET failed_login_attempts = @attempts, updated_at = now() WHERE id = @id";
                            record.Parameters.AddWithValue("@attempts", nextAttempts);
                        }
                        record.Parameters.AddWithValue("@id", id);
                        record.ExecuteNonQuery();
                    }
                    // The counter update and the failure event are committed even though the
                    // sign-in fails, otherwise the lockout could never accumulate.
                    LogSecurityEvent(conn, transaction, "username-password-login-failed", id);
                    transaction.Commit();
                    return Failure(nextAttempts >= MaxFailedAttempts
                        ? StringTable.GetString131()
                        : StringTable.GetString130());
                }
                using (var record = conn.CreateCommand())
                {
                    record.Transaction = transaction;
                    record.CommandText = "UPDATE users SET failed_login_attempts = 0, locked_until = NULL, updated_at = now() WHERE id = @id";
                    record.Parameters.AddWithValue("@id", id);
                    record.ExecuteNonQuery();
                }
                LogSecurityEvent(conn, transaction, "username-password-login", id);

                // Permission keys are read inside the same transaction, so the counter reset and
                // success audit row are committed only if this query also succeeds.
                var permissions = new List<string>();
                using (var query = conn.CreateCommand())
                {
                    query.Transaction = transaction;
                    query.CommandText = StringTable.GetString134();
                    query.Parameters.AddWithValue(StringTable.GetString135(), id);
                    using var rows = query.ExecuteReader();
                    while (rows.Read()) permissions.Add(rows.GetString(0));
                }
                transaction.Commit();
                return Success(new { Id = id, Name = name, RoleKey = roleKey, Role = roleName, BranchId = branchId, Branch = branchName, MustChangePassword = mustChangePassword, Permissions = permissions });
            }
            catch (Exception)
            {
                // On any exception the transaction is disposed uncommitted, so a partial counter
                // update or audit row is rolled back.
                return Failure("Login failed: check database connection");
            }
        }

        /// <summary>
        /// Nullable text columns become JSON null; a missing last-login time becomes an empty
        /// string and a present one is formatted with the format string also used by the summary
        /// file.
        /// </summary>
        public string LoadUsers()
        {
            try
            {
                using var conn = ConnectionProvider.OpenConnection();
                using var query = conn.CreateCommand();
                query.CommandText = StringTable.GetString137();
                var rows = new List<object>();
                using var reader = query.ExecuteReader();
                while (reader.Read()) rows.Add(new { Id = reader.GetInt64(0), Name = reader.GetString(1), Username = reader.GetString(2), EmployeeCode = ReadNullableString(reader, 3), Phone = ReadNullableString(reader, 4), Email = ReadNullableString(reader, 5), RoleId = reader.GetInt64(6), RoleKey = reader.GetString(7), Role = reader.GetString(8), BranchId = reader.GetInt64(9), Branch = reader.GetString(10), LastLogin = reader.IsDBNull(11) ? "" : reader.GetFieldValue<DateTime>(11).ToString(StringTable.GetString110()), IsActive = reader.GetBoolean(12), MustChangePassword = reader.GetBoolean(13) });
                return Success(rows);
            }
            catch (Exception exception) { return Failure(exception); }
        }
        /// <summary>
        /// Each role's permission keys come back as a text array in column 5 and serialize as a
        /// JSON array.
        /// </summary>
        public string LoadRoles()
        {
            try
            {
                using var conn = ConnectionProvider.OpenConnection();
                using var query = conn.CreateCommand();
                query.CommandText = StringTable.GetString138();
                var rows = new List<object>();
                using var reader = query.ExecuteReader();
                while (reader.Read()) rows.Add(new
                {
                    Id = reader.GetInt64(0),
                    Key = reader.GetString(1),
                    Name = reader.GetString(2),
                    Description = reader.GetString(3),
                    IsSystem = reader.GetBoolean(4),
                    PermissionKeys = reader.GetFieldValue<string[]>(5),
                });
                return Success(rows);
            }
            catch (Exception exception) { return Failure(exception); }
        }
        public string LoadPermissions()
        {
            try
            {
                using var conn = ConnectionProvider.OpenConnection();
                using var query = conn.CreateCommand();
                query.CommandText = "SELECT id,key,label,category,description FROM permissions ORDER BY category,label";
                var rows = new List<object>();
                using var reader = query.ExecuteReader();
                while (reader.Read()) rows.Add(new { Id = reader.GetInt64(0), Key = reader.GetString(1), Label = reader.GetString(2), Category = reader.GetString(3), Description = reader.GetString(4) });
                return Success(rows);
            }
            catch (Exception exception) { return Failure(exception); }
        }
        public string LoadBranches()
        {
            try
            {
                using var conn = ConnectionProvider.OpenConnection();
                using var query = conn.CreateCommand();                query.CommandText = StringTable.GetString140();
                var rows = new List<object>();
                using var reader = query.ExecuteReader();                while (reader.Read()) rows.Add(new { Id = reader.GetInt64(0), Name = reader.GetString(1), IsMain = reader.GetBoolean(2) });
                return Success(rows);
            }
            catch (Exception exception) { return Failure(exception); }
        }
        /// <summary>
        /// A userId of 0 inserts a new user and any other value updates that user; the statement
        /// returns the row's id, which the branch query and the audit row then use.
        /// </summary>
        public string SaveUser(int userId, string name, string username, string employeeCode, string phone, string email, int roleId, int branchId, string password, bool isActive)
        {
            name = (name ?? "").Trim(); username = (username ?? "").Trim().ToLowerInvariant();
            if (name.Length < 2) return Failure("Name is required");
            if (username.Length < 3) return Failure("Username must be at least 3 characters");
            if (roleId <= 0) return Failure("Role is required");
            // New users need a password of at least 8 characters; for existing users an empty or
            // null password selects the query without @hash, and any other password meets the same
            // minimum.
            if (userId == 0 && (password ?? "").Length < 8) return Failure(StringTable.GetString144());
            if (!string.IsNullOrEmpty(password) && password.Length < 8) return Failure("Password must be at least 8 characters");
            // A unique-key violation (SQLSTATE 23505) anywhere in the transaction is reported as a
            // duplicate username; other errors return their message.
            try
            {
                using var conn = ConnectionProvider.OpenConnection(); using var transaction = conn.BeginTransaction();                long id;
                using (var command = conn.CreateCommand())
                {
                    command.Transaction = transaction;
                    if (userId == 0)
                    {
                        command.CommandText = StringTable.GetString146();
                        command.Parameters.AddWithValue("@hash", PasswordHasher.HashPassword(password ?? ""));
                    }
                    else
                    {
                        command.CommandText = string.IsNullOrEmpty(password)
                            ? StringTable.GetString149()
                            : StringTable.GetString148();
                        command.Parameters.AddWithValue("@id", userId);
                        if (!string.IsNullOrEmpty(password)) command.Parameters.AddWithValue("@hash", PasswordHasher.HashPassword(password));
                    }
                    command.Parameters.AddWithValue("@name", name);
                    command.Parameters.AddWithValue("@username", username);
                    AddOptionalText(command, "@employeeCode", employeeCode);
                    AddOptionalText(command, "@phone", phone);
                    AddOptionalText(command, "@email", email);
                    command.Parameters.AddWithValue("@roleId", roleId);
                    // A branch id of 0 or less is stored as SQL NULL; the explicit Bigint type
                    // lets the parameter hold DBNull without a value to infer a type from.
                    command.Parameters.Add(StringTable.GetString155(), NpgsqlDbType.Bigint).Value = branchId > 0 ? branchId : DBNull.Value;
                    command.Parameters.AddWithValue(StringTable.GetString156(), isActive);
                    var result = command.ExecuteScalar();
                    // No returned id means the update matched no row; returning here disposes the
                    // transaction uncommitted, which rolls it back.
                    if (result == null) return Failure("User was not updated");
                    id = Convert.ToInt64(result);
                }
                // The first statement runs with only @id; when a branch is given, the same command
                // is reused, so @id stays bound alongside @branchId for the second statement.
                using (var command = conn.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = StringTable.GetString158();
                    command.Parameters.AddWithValue("@id", id);
                    command.ExecuteNonQuery();
                    if (branchId > 0)
                    {
                        command.CommandText = StringTable.GetString159();
                        command.Parameters.AddWithValue("@branchId", branchId);
                        command.ExecuteNonQuery();
                    }
                }
                LogSecurityEvent(conn, transaction, userId == 0 ? "user-created" : "user-updated", id);
                transaction.Commit();
                return Success(new { Id = id });
            }
            catch (PostgresException exception) when (exception.SqlState == "23505") { return Failure("Username is already used"); }
            catch (Exception exception) { return Failure(exception); }
        }
        /// <summary>
        /// When no row has the given id, the early return leaves the transaction uncommitted and no
        /// audit row is written.
        /// </summary>
        public string SetUserActive(int userId, bool isActive)
        {
            try
            {
                using var conn = ConnectionProvider.OpenConnection();
                using var transaction = conn.BeginTransaction();
                using (var command = conn.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = "UPDATE users SET is_active=@isActive,updated_at=now() WHERE id=@id";
                    command.Parameters.AddWithValue("@isActive", isActive);
                    command.Parameters.AddWithValue("@id", userId);
                    if (command.ExecuteNonQuery() == 0) return Failure("User was not updated");
                    LogSecurityEvent(conn, transaction, isActive ? "user-activated" : "user-deactivated", userId);
                    transaction.Commit();
                    return Success(null);
                }
            }
            catch (Exception exception) { return Failure(exception); }
        }
        /// <summary>
        /// Replaces the role's whole permission set with the keys in a JSON string array, delete
        /// then insert, in one transaction; null input or JSON null gives an empty set, removing
        /// every permission, and malformed JSON is caught as a failure.
        /// </summary>
        public string SaveRolePermissions(int roleId, string permissionKeysJson)
        {
            try
            {
                var keys = JsonSerializer.Deserialize<string[]>(permissionKeysJson ?? "[]") ?? Array.Empty<string>();
                using var conn = ConnectionProvider.OpenConnection(); using var transaction = conn.BeginTransaction();
                using (var command = conn.CreateCommand())
                {
                    command.Transaction = transaction;
                    command.CommandText = StringTable.GetString170();
                    command.Parameters.AddWithValue("@id", roleId);
                    // The role is looked up first, so a missing role or the super-admin role stops
                    // before anything is deleted.
                    var slug = command.ExecuteScalar() as string;
                    if (slug == null) return Failure("Role was not found");
                    if (slug == "super-admin") return Failure("Super Admin permissions cannot be changed");
                    using var delete = conn.CreateCommand();
                    delete.Transaction = transaction;
                    delete.CommandText = "DELETE FROM role_permissions WHERE role_id=@roleId";
                    delete.Parameters.AddWithValue("@roleId", roleId);
                    delete.ExecuteNonQuery();
                    // Joining on unnest silently drops keys that match no permission row; the
                    // reused command still has @roleId bound from the delete.
                    delete.CommandText = "INSERT INTO role_permissions (role_id,permission_id) SELECT @roleId,p.id FROM permissions p JOIN unnest(@keys) k(key) ON k.key=p.key";
                    delete.Parameters.AddWithValue("@keys", keys);
                    delete.ExecuteNonQuery();
                    LogSecurityEvent(conn, transaction, "role-permissions-updated", roleId);
                    transaction.Commit();
                    return Success(null);
                }
            }
            catch (Exception exception) { return Failure(exception); }
        }
        /// <summary>
        /// Writes through the caller's connection and transaction, so the event is kept only if the
        /// caller commits; the status is failure when the event name starts with a StringTable
        /// prefix, otherwise another StringTable value.
        /// </summary>
        private static void LogSecurityEvent(NpgsqlConnection conn, NpgsqlTransaction transaction, string eventName, long userId)
        {
            using var command = conn.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = StringTable.GetString178();
            command.Parameters.AddWithValue("@event", eventName);
            command.Parameters.AddWithValue("@status", eventName.StartsWith(StringTable.GetString181()) ? "failure" : StringTable.GetString135());
            command.Parameters.AddWithValue("@id", userId);
            command.ExecuteNonQuery();
        }
        private static string? ReadNullableString(NpgsqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : reader.GetString(ordinal);
        /// <summary>
        /// Blank or whitespace-only input is stored as SQL NULL; other values are trimmed, so "  x
        /// " is stored as "x".
        /// </summary>
        private static void AddOptionalText(NpgsqlCommand command, string name, string? value)
        {
            command.Parameters.Add(name, NpgsqlDbType.Text).Value = string.IsNullOrWhiteSpace(value) ? DBNull.Value : value.Trim();
        }
        private static string Success(object? data) => JsonSerializer.Serialize(new { Success = true, Data = data }, JsonOptions);
        /// <summary>
        /// The exception message is passed through to the caller after a StringTable prefix.
        /// </summary>
        private static string Failure(Exception exception) => Failure(StringTable.GetString183() + exception.Message);
        private static string Failure(string message) => JsonSerializer.Serialize(new { Success = false, Error = message }, JsonOptions);
    }
}
