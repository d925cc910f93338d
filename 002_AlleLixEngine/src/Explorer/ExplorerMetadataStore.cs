/*
 * Caches mail item summaries for one explorer session in a SQLite file and searches them by folder
 * and text. OpenForSession opens the connection, and the private constructor creates the table
 * before the store is returned. UpsertSummary, CountSummaries and SearchSummaries then share that
 * single connection. Every command, including Dispose, runs under one lock, so calls from several
 * threads take turns on the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;

namespace AlleLix.Engine.Explorer
{
    public sealed class ExplorerMetadataStore : IDisposable
    {
        private readonly SqliteConnection _conn;
        private readonly object _gate = new object();

        private ExplorerMetadataStore(SqliteConnection conn)
        {
            _conn = conn;
            EnsureSchema();
        }

        public static ExplorerMetadataStore OpenForSession(string sessionId, string sourcePath)
        {
            var dir = Path.Combine(Path.GetTempPath(), "AlleLix", "explorer-meta");
            Directory.CreateDirectory(dir);
            // There is one database file per session id, and reopening the same id reuses the
            // existing file and rows, because every schema statement uses IF NOT EXISTS.
            var dbPath = Path.Combine(dir, sessionId + ".db");
            var conn = new SqliteConnection("Data Source=" + dbPath);
            conn.Open();
            return new ExplorerMetadataStore(conn);
        }

        public void UpsertSummary(string folderId, MailItemSummary summary)
        {
            lock (_gate)
            {
                using (var cmd = _conn.CreateCommand())
                {
                    // The upsert is keyed on entry_id, so re-adding an id overwrites every column,
                    // including folder_id, and an item ends up in the last folder it was upserted
                    // with.
                    cmd.CommandText = @"INSERT INTO message_summary(entry_id, folder_id, subject, from_addr, date_iso, has_attachment, size_bytes)
VALUES ($id, $fid, $sub, $from, $date, $att, $size)
ON CONFLICT(entry_id) DO UPDATE SET
  folder_id=$fid, subject=$sub, from_addr=$from, date_iso=$date,
  has_attachment=$att, size_bytes=$size;";
                    cmd.Parameters.AddWithValue("$id", summary.Id);
                    cmd.Parameters.AddWithValue("$fid", folderId);
                    // Null text fields are stored as empty strings rather than NULL.
                    cmd.Parameters.AddWithValue("$sub", summary.Subject ?? "");
                    cmd.Parameters.AddWithValue("$from", summary.From ?? "");
                    cmd.Parameters.AddWithValue("$date", summary.Date ?? "");
                    // Any value other than false is stored as 1, so only an explicit false yields
                    // 0.
                    cmd.Parameters.AddWithValue("$att", summary.HasAttachment != false ? 1 : 0);
                    cmd.Parameters.AddWithValue("$size", summary.Size);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public int CountSummaries()
        {
            lock (_gate)
            {
                using (var cmd = _conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(*) FROM message_summary;";
                    // The count covers all folders, and the scalar SQLite returns is narrowed to
                    // an int.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// Returns up to limit matches after skipping offset matches, never reading past maxMatches
        /// rows. For example, offset 20, limit 10 and maxMatches 500 skip rows 0–19, return rows
        /// 20–29, and stop after row 499 or at the end of results. With no ORDER BY, row order is
        /// whatever SQLite yields.
        /// </summary>
        public List<MailItemSummary> SearchSummaries(string folderId, string query, int offset, int limit, int maxMatches)
        {
            lock (_gate)
            {
                var list = new List<MailItemSummary>();
                using (var cmd = _conn.CreateCommand())
                {
                    // LIKE wildcards in the query are escaped with a backslash so that a literal %
                    // or _ matches itself, and a backslash is escaped first so it matches itself
                    // too; the ESCAPE '\' clause below depends on this exact character. A null
                    // query throws here.
                    var term = "%" + query.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
                    cmd.CommandText = @"SELECT entry_id, folder_id, subject, from_addr, date_iso, has_attachment, size_bytes
FROM message_summary
WHERE ($fid = '' OR folder_id = $fid)
  AND (subject LIKE $q ESCAPE '\' OR from_addr LIKE $q ESCAPE '\')
LIMIT $lim;";
                    // The folder id "root", in any case, becomes an empty string, which the WHERE
                    // clause treats as all folders; a null folderId throws.
                    cmd.Parameters.AddWithValue("$fid", folderId.Equals("root", StringComparison.OrdinalIgnoreCase) ? "" : folderId);
                    cmd.Parameters.AddWithValue("$q", term);
                    // With non-negative arguments this evaluates to maxMatches, the same cap the
                    // read loop enforces.
                    cmd.Parameters.AddWithValue("$lim", Math.Min(maxMatches, offset + limit + maxMatches));
                    using (var r = cmd.ExecuteReader())
                    {
                        var n = 0;
                        while (r.Read() && n < maxMatches)
                        {
                            // n counts every matching row read, so rows before offset are consumed
                            // without being added.
                            if (n >= offset && list.Count < limit)
                            {
                                // Stored NULLs map to empty text, a null Date, false and 0, and
                                // Kind is always "Email".
                                list.Add(new MailItemSummary
                                {
                                    Id = r.GetString(0),
                                    FolderId = r.GetString(1),
                                    Subject = r.IsDBNull(2) ? "" : r.GetString(2),
                                    From = r.IsDBNull(3) ? "" : r.GetString(3),
                                    Date = r.IsDBNull(4) ? null : r.GetString(4),
                                    HasAttachment = !r.IsDBNull(5) && r.GetInt32(5) != 0,
                                    Size = r.IsDBNull(6) ? 0 : r.GetInt64(6),
                                    Kind = "Email",
                                });
                            }
                            n++;
                        }
                    }
                }
                return list;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Errors from closing the connection are swallowed, so Dispose does not throw.
                try { _conn.Dispose(); }
                catch { }
            }
        }

        private void EnsureSchema()
        {
            // This is called only from the constructor, so the lock is uncontended, and the
            // statements run against an existing file without error.
            lock (_gate)
            {
                using (var cmd = _conn.CreateCommand())
                {
                    cmd.CommandText = @"CREATE TABLE IF NOT EXISTS message_summary(
  entry_id TEXT PRIMARY KEY,
  folder_id TEXT NOT NULL,
  subject TEXT,
  from_addr TEXT,
  date_iso TEXT,
  has_attachment INTEGER NOT NULL DEFAULT 0,
  size_bytes INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS ix_msg_folder ON message_summary(folder_id);
CREATE INDEX IF NOT EXISTS ix_msg_subject ON message_summary(subject);";
                    cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
