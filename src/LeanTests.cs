/*
 * Runs an end-to-end suite against LocalScanner using throwaway rollout logs, session index lines,
 * cache files and SQLite databases, all created under a unique temp folder. Run stores the
 * caller's check delegate and a fixed local noon. It then builds one Fixture per scenario, writes
 * JSON token_count lines through Event and EventUsage, scans, and reads the returned dictionary
 * through the Count and Sessions helpers. Steps inside one fixture are ordered: each scan sees the
 * file and cache state left by the steps before it, so inserting or reordering steps changes the
 * expected numbers. MakeDb writes the thread-title databases through the native SQLite API.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;
using System.Web.Script.Serialization;

namespace PearlMonitor
{
    internal static class LeanTests
    {
        /// <summary>
        /// Two fixed session ids used in rollout file names, index lines and database rows; the
        /// title checks tell sessions apart by these values.
        /// </summary>
        private const string Id = "00000000-0000-0000-0000-000000000001";
        private const string OtherId = "00000000-0000-0000-0000-000000000002";
        /// <summary>
        /// Set once per Run and passed to every Scan, unless a test supplies another date.
        /// </summary>
        private static DateTime Today;
        /// <summary>
        /// UTF-8 without a byte-order mark, so written logs and index files start directly with the
        /// JSON text.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so serializing the full scan result for the
        /// report is not stopped by the serializer's length limit.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// Root and Check are assigned at the start of Run, and Fixture and Assert rely on them, so
        /// neither may be used before Run.
        /// </summary>
        private static string Root;
        private static Action<bool, string> Check;

        /// <summary>
        /// Entry points of the SQLite library shipped with Windows. Paths and SQL go in as
        /// null-terminated UTF-8 bytes built by Z, and the caller must free the error text and
        /// close the handle.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr state, out IntPtr error);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr db);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sqlite3_free(IntPtr pointer);

        /// <summary>
        /// Builds an isolated layout for one scenario: Base/home/sessions holds active logs,
        /// Base/home/archived_sessions holds archived ones, and Base/data holds the scanner's
        /// cache. The LocalScanner is bound to home and data. Some tests replace Scanner to
        /// simulate a restart that has to read the persisted cache.
        /// </summary>
        private sealed class Fixture
        {
            internal string Base, Home, DataDir, Active, Archive, FilePath;
            internal LocalScanner Scanner;
            internal Fixture(string name)
            {
                Base = Path.Combine(Root, name);
                Home = Path.Combine(Base, "home");
                DataDir = Path.Combine(Base, "data");
                Active = Path.Combine(Home, "sessions");
                Archive = Path.Combine(Home, "archived_sessions");
                Directory.CreateDirectory(Active);
                Directory.CreateDirectory(Archive);
                Directory.CreateDirectory(DataDir);
                // The fixture's default log, named after Id; Put, Add and several tests copy or
                // move this exact path.
                FilePath = Path.Combine(Active, "rollout-" + Id + ".jsonl");
                Scanner = new LocalScanner(Home, DataDir);
            }
            /// <summary>
            /// Scans as of the shared Today; tests that need another date call Scanner.Scan
            /// directly.
            /// </summary>
            internal Dictionary<string, object> Scan() { return Scanner.Scan(Today); }
            /// <summary>
            /// Put replaces the whole log, which tests use for truncation and same-size
            /// replacement. Add appends, and text without a trailing newline leaves an incomplete
            /// last line.
            /// </summary>
            internal void Put(string content) { File.WriteAllText(FilePath, content, Utf8); }
            internal void Add(string content) { File.AppendAllText(FilePath, content, Utf8); }
            /// <summary>
            /// Appends one index line per call instead of rewriting, so a second title for the same
            /// id sits after the first; the rename test expects the later line to win.
            /// </summary>
            internal void Title(string id, string title)
            {
                File.AppendAllText(Path.Combine(Home, "session_index.jsonl"),
                    Json.Serialize(new Dictionary<string, object> { { "id", id }, { "thread_name", title } }) + "\n", Utf8);
            }
        }

        /// <summary>
        /// total_tokens is input plus output, with cached and reasoning left out; for example
        /// Usage(100, 80, 10, 0) totals 110. Every expected sum below follows this rule.
        /// </summary>
        private static Dictionary<string, object> Usage(long input, long cached, long output, long reasoning)
        {
            return new Dictionary<string, object> {
                { "input_tokens", input }, { "cached_input_tokens", cached }, { "output_tokens", output },
                { "reasoning_output_tokens", reasoning }, { "total_tokens", input + output }
            };
        }
        /// <summary>
        /// Treats the value as local time and writes the matching UTC instant in round-trip ISO
        /// 8601 form.
        /// </summary>
        private static string Timestamp(DateTime date) { return DateTime.SpecifyKind(date, DateTimeKind.Local).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture); }
        private static string Event(long input, long cached, long output, long reasoning, DateTime date)
        {
            return EventUsage(Usage(input, cached, output, reasoning), Timestamp(date), null);
        }
        /// <summary>
        /// Wraps usage as total_token_usage inside an event_msg line whose payload type is
        /// token_count. The counts are running totals, which is why expected results are
        /// differences between consecutive lines. note serializes as null unless given; the UTF-8
        /// test uses it to place multi-byte text inside the record.
        /// </summary>
        private static string EventUsage(Dictionary<string, object> usage, string timestamp, string note)
        {
            return Json.Serialize(new Dictionary<string, object> {
                { "type", "event_msg" }, { "timestamp", timestamp }, { "note", note },
                { "payload", new Dictionary<string, object> { { "type", "token_count" },
                    { "info", new Dictionary<string, object> { { "total_token_usage", usage } } } } }
            });
        }
        /// <summary>
        /// Count takes a section and key as they appear in the assertions, such as totals and
        /// total_tokens. Sessions casts the sessions entry to object[] before converting each
        /// element, so it throws if that entry is null or of another type.
        /// </summary>
        private static Dictionary<string, object> Obj(Dictionary<string, object> root, string key) { return Data.Obj(Data.Get(root, key)); }
        private static long Count(Dictionary<string, object> root, string section, string key) { return Data.N(Obj(root, section), key); }
        private static Dictionary<string, object>[] Sessions(Dictionary<string, object> root)
        {
            return ((object[])Data.Get(root, "sessions")).Select(Data.Obj).ToArray();
        }
        /// <summary>
        /// Prefixes every check name with native scanner before handing the result to the caller's
        /// delegate.
        /// </summary>
        private static void Assert(bool value, string name) { Check(value, "native scanner " + name); }
        /// <summary>
        /// SHA-256 of the whole file as dash-separated hex. Tests pair it with the last-write time
        /// to show a file's bytes were left alone.
        /// </summary>
        private static string Hash(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Results are reported only through check, so whether a failure stops the run depends on
        /// that delegate.
        /// </summary>
        internal static void Run(Action<bool, string> check)
        {
            Check = check;
            // Noon local time keeps every fixture timestamp twelve hours from either midnight, so
            // the day-offset events land well inside their intended local days.
            Today = DateTime.Today.AddHours(12);
            // A fresh GUID folder under the temp path keeps separate runs from seeing each other's
            // files.
            Root = Path.Combine(Path.GetTempPath(), "CodexPearlLeanTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);

            // The two yesterday events repeat the same cumulative 110, so the second is a
            // duplicate and adds nothing. Today's 170 adds 60, giving 170 overall, 110 yesterday
            // and 60 today.
            Fixture incremental = new Fixture("incremental");
            incremental.Title(Id, "Scanner fixture 汉字");
            incremental.Put(Event(100, 80, 10, 0, Today.AddDays(-1)) + "\n" +
                Event(100, 80, 10, 0, Today.AddDays(-1)) + "\n" +
                Event(150, 120, 20, 0, Today) + "\n");
            Dictionary<string, object> root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 170, "cumulative differences");
            Assert(Count(root, "warnings", "duplicateEvents") == 1, "duplicate events");
            Assert(Count(root, "today", "total_tokens") == 60 && Count(root, "yesterday", "total_tokens") == 110, "local today and yesterday");
            Assert(Data.S(Sessions(root).Single(), "title") == "Scanner fixture 汉字", "index title and Unicode");

            // Appended without a newline, so the 230 line is incomplete and the expected total
            // stays 170 until the newline arrives.
            incremental.Add(Event(200, 160, 30, 0, Today));
            root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 170, "partial line deferred");
            // Completing the line adds 230 - 170 = 60 exactly once, for 230.
            incremental.Add("\n");
            root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 230, "completed line included once");
            // The tests expect the scanner's cache at data/cache-v1.json. The following scan has
            // nothing new to read, so both the hash and the write time have to stay equal.
            string cache = Path.Combine(incremental.DataDir, "cache-v1.json");
            string cacheHash = Hash(cache);
            DateTime cacheTime = File.GetLastWriteTimeUtc(cache);
            root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 230, "incremental scan idempotent");
            Assert(Hash(cache) == cacheHash && File.GetLastWriteTimeUtc(cache) == cacheTime, "unchanged scan leaves persisted cache untouched");

            // An identical copy of the active log in the archive folder has to be reported as one
            // duplicate file and must not add to the 230.
            File.Copy(incremental.FilePath, Path.Combine(incremental.Archive, Path.GetFileName(incremental.FilePath)));
            root = incremental.Scan();
            Assert(Data.N(root, "duplicateFiles") == 1 && Count(root, "totals", "total_tokens") == 230, "active archive duplicate deduplication");

            // The cumulative total of 22 is below the 230 baseline. It is expected to count one
            // regression, add nothing and become the new baseline.
            incremental.Add(Event(20, 10, 2, 0, Today) + "\n");
            root = incremental.Scan();
            Assert(Count(root, "warnings", "regressions") == 1 && Count(root, "totals", "total_tokens") == 230, "regression ignored and baseline reset");
            // After the reset, 35 - 22 = 13 is added, giving 243.
            incremental.Add(Event(30, 15, 5, 0, Today) + "\n");
            root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 243, "positive delta after regression");

            // Rewriting the file to one event of 11 shrinks it. The expected result is a rebuild
            // to 11 with the earlier regression gone, even though the archived copy of this log
            // still holds the older content.
            incremental.Put(Event(10, 5, 1, 0, Today) + "\n");
            root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 11 && Count(root, "warnings", "regressions") == 0, "file truncation rebuilds prior state");

            // A new scanner over the same data folder starts from the persisted cache; a result of
            // 11 again shows the cached events are not added a second time.
            incremental.Scanner = new LocalScanner(incremental.Home, incremental.DataDir);
            root = incremental.Scan();
            Assert(Count(root, "totals", "total_tokens") == 11, "restart reuses persisted cache without counting twice");

            // A home with empty folders and no index has to yield zero files, zero tokens and no
            // sessions.
            Fixture empty = new Fixture("empty");
            root = empty.Scan();
            Assert(Data.N(root, "fileCount") == 0 && Count(root, "totals", "total_tokens") == 0 && Sessions(root).Length == 0, "empty history");

            // Usage(25, 20, 3, 1) totals 28, and both the title and the note hold multi-byte
            // characters.
            Fixture utf8 = new Fixture("utf8-partial");
            utf8.Title(Id, "多字节标题🙂");
            byte[] data = Encoding.UTF8.GetBytes(EventUsage(Usage(25, 20, 3, 1), Timestamp(Today), "汉字🙂") + "\n");
            // Keeps the bytes up to and including the first byte at or above 128, the lead byte of
            // a multi-byte UTF-8 sequence, so the file ends mid code point with no newline.
            int split = Array.FindIndex(data, b => b >= 128) + 1;
            File.WriteAllBytes(utf8.FilePath, data.Take(split).ToArray());
            root = utf8.Scan();
            Assert(Count(root, "totals", "total_tokens") == 0, "UTF8 partial code point is deferred");
            // Appends the remaining bytes as they are, without re-encoding, so the split code
            // point is completed on disk exactly as first encoded.
            using (FileStream appendUtf8 = new FileStream(utf8.FilePath, FileMode.Append, FileAccess.Write)) appendUtf8.Write(data, split, data.Length - split);
            root = utf8.Scan();
            Dictionary<string, object> utf8Session = Sessions(root).Single();
            Assert(Count(root, "totals", "total_tokens") == 28 && Data.S(utf8Session, "title") == "多字节标题🙂", "UTF8 split append completes one intact record");
            // Scanning as of tomorrow, with no change to the file, has to move the same 28 from
            // today into yesterday while the total stays 28.
            root = utf8.Scanner.Scan(Today.AddDays(1));
            Assert(Count(root, "today", "total_tokens") == 0 && Count(root, "yesterday", "total_tokens") == 28 &&
                Count(root, "totals", "total_tokens") == 28, "crossing midnight repartitions days without log changes");

            // Id has both an index title and a database title. OtherId has an index title but an
            // empty database name, so this fixture covers both override and fallback.
            Fixture titles = new Fixture("titles-sqlite");
            titles.Title(Id, "索引标题");
            titles.Title(OtherId, "仅索引标题");
            titles.Put(Event(100, 80, 10, 3, Today) + "\n");
            File.WriteAllText(Path.Combine(titles.Active, "rollout-" + OtherId + ".jsonl"),
                Event(20, 15, 2, 1, Today) + "\n", Utf8);
            // state_12 has to win over state_2 even though it sorts first as text, so the version
            // is compared as a number.
            string oldDb = Path.Combine(titles.Home, "state_2.sqlite");
            string newDb = Path.Combine(titles.Home, "state_12.sqlite");
            MakeDb(oldDb, "旧数据库标题");
            MakeDb(newDb, "SQL 标题🙂");
            string sqliteHash = Hash(newDb);
            DateTime sqliteTime = File.GetLastWriteTimeUtc(newDb);
            // The newer database is made read-only and its hash and write time are recorded, so
            // the scan is shown to leave it untouched. The finally block clears the flag even if
            // the scan throws.
            File.SetAttributes(newDb, File.GetAttributes(newDb) | FileAttributes.ReadOnly);
            try
            {
                root = titles.Scan();
                Assert(Data.S(Sessions(root).Single(r => Data.S(r, "id") == Id), "title") == "SQL 标题🙂", "latest numeric SQLite version overrides index with UTF8 title");
                Assert(Data.S(Sessions(root).Single(r => Data.S(r, "id") == OtherId), "title") == "仅索引标题", "empty database title preserves index fallback");
                Assert(Hash(newDb) == sqliteHash && File.GetLastWriteTimeUtc(newDb) == sqliteTime, "read-only SQLite source bytes and timestamp remain unchanged");
            }
            finally { File.SetAttributes(newDb, File.GetAttributes(newDb) & ~FileAttributes.ReadOnly); }
            // A file with the highest number that is not a SQLite database is expected to send
            // titles back to the index, not to the next-newest database. It is deleted so it does
            // not affect later steps.
            string newestBad = Path.Combine(titles.Home, "state_100.sqlite");
            File.WriteAllText(newestBad, "not a database", Utf8);
            root = titles.Scan();
            Assert(Data.S(Sessions(root).Single(r => Data.S(r, "id") == Id), "title") == "索引标题", "unreadable newest database falls back to index");
            File.Delete(newestBad);

            // A second index line for Id is appended and both databases get a .disabled suffix, so
            // no database title can take precedence. The new index title has to appear although no
            // log changed.
            titles.Title(Id, "修改后的索引标题");
            File.Move(newDb, newDb + ".disabled");
            File.Move(oldDb, oldDb + ".disabled");
            root = titles.Scan();
            Assert(Data.S(Sessions(root).Single(r => Data.S(r, "id") == Id), "title") == "修改后的索引标题", "index rename appears without token log changes");

            // With no index file and no database, the session still has to be listed, with a null
            // or empty title, and its 35 tokens counted.
            Fixture unnamed = new Fixture("unnamed");
            unnamed.Put(Event(31, 25, 4, 2, Today) + "\n");
            root = unnamed.Scan();
            Assert(Sessions(root).Length == 1 && string.IsNullOrEmpty(Data.S(Sessions(root)[0], "title")) && Count(root, "totals", "total_tokens") == 35, "untitled sessions remain in totals and raw results");

            Fixture invalid = new Fixture("invalid");
            invalid.Put(Event(100, 80, 10, 5, Today) + "\n");
            // Negative, fractional and 2^53 input counts. 9007199254740992 is one above the
            // largest safe integer for JavaScript numbers.
            Dictionary<string, object> negative = Usage(-1, 0, 0, 0);
            Dictionary<string, object> fractional = Usage(1, 0, 0, 0); fractional["input_tokens"] = 1.5;
            Dictionary<string, object> unsafeValue = Usage(1, 0, 0, 0); unsafeValue["input_tokens"] = 9007199254740992L;
            // Together with the broken token_count line, these make four expected invalid records.
            // The plain line carries no token_count, and the total stays at the 110 baseline.
            invalid.Add(EventUsage(negative, Timestamp(Today), null) + "\n" +
                EventUsage(fractional, Timestamp(Today), null) + "\n" +
                EventUsage(unsafeValue, Timestamp(Today), null) + "\n" +
                "{ broken token_count\nplain non-token line\n");
            root = invalid.Scan();
            Assert(Count(root, "totals", "total_tokens") == 110 && Count(root, "warnings", "invalid") == 4, "malformed negative fractional and unsafe counters rejected");
            // A well-formed line whose payload is a plain string has to classify as 0, which the
            // check treats as not being a token event.
            Assert(new JsonEventProbe().Classify(Utf8.GetBytes("{\"type\":\"event_msg\",\"payload\":\"token_count\"}")) == 0, "valid line of another shape is not a token event");
            // Against the 100/80 baseline, 110/100 raises cached input by 20 while input rises
            // only 10, and the test expects this as the fifth invalid record. It still becomes the
            // baseline, so 135 - 122 = 13 is added, for 123.
            invalid.Add(Event(110, 100, 12, 6, Today) + "\n" + Event(120, 105, 15, 8, Today) + "\n");
            root = invalid.Scan();
            Assert(Count(root, "warnings", "invalid") == 5 && Count(root, "totals", "total_tokens") == 123, "invalid cache delta rejected while later baseline remains correct");
            // The per-field sums trace the same way: input 100 + 10, cached 80 + 5, output 10 + 3
            // and reasoning 5 + 2, while total_tokens stays input plus output.
            Assert(Count(root, "totals", "input_tokens") == 110 && Count(root, "totals", "cached_input_tokens") == 85 &&
                Count(root, "totals", "output_tokens") == 13 && Count(root, "totals", "reasoning_output_tokens") == 7, "cached input and reasoning are subsets rather than double-counted totals");

            // A timestamp that does not parse keeps its 14 tokens in totals but outside today,
            // with one unattributed warning.
            Fixture undated = new Fixture("unattributed");
            undated.Put(EventUsage(Usage(12, 8, 2, 1), "not-a-date", null) + "\n");
            root = undated.Scan();
            Assert(Count(root, "totals", "total_tokens") == 14 && Count(root, "today", "total_tokens") == 0 && Count(root, "warnings", "unattributed") == 1,
                "undated usage retained outside daily buckets");

            // Hand-writes a version 1 cache keyed by the log's full path. Its offset is the UTF-8
            // byte length of the first line, and its totals, previous usage and day bucket already
            // hold that line's 110.
            Fixture legacy = new Fixture("legacy-cache");
            string legacyEvent = Event(100, 80, 10, 0, Today.AddDays(-1)) + "\n";
            legacy.Put(legacyEvent);
            Dictionary<string, object> legacyTotals = Usage(100, 80, 10, 0);
            File.WriteAllText(Path.Combine(legacy.DataDir, "cache-v1.json"), Json.Serialize(new Dictionary<string, object> {
                { "version", 1 }, { "files", new Dictionary<string, object> { { legacy.FilePath, new Dictionary<string, object> {
                    { "id", Id }, { "offset", Encoding.UTF8.GetByteCount(legacyEvent) }, { "prev", legacyTotals }, { "totals", legacyTotals },
                    { "days", new Dictionary<string, object> { { Today.AddDays(-1).ToString("yyyy-MM-dd"), legacyTotals } } },
                    { "lastAt", Timestamp(Today.AddDays(-1)) }, { "events", 1 }, { "duplicates", 0 }, { "regressions", 0 },
                    { "invalid", 0 }, { "unattributed", 0 } } } } } }), Utf8);
            // The scanner should resume at the stored offset and add only 170 - 110 = 60. A total
            // of 280 would mean the first line was read twice.
            legacy.Add(Event(150, 120, 20, 0, Today) + "\n");
            legacy.Scanner = new LocalScanner(legacy.Home, legacy.DataDir);
            root = legacy.Scan();
            Assert(Count(root, "totals", "total_tokens") == 170 && Count(root, "today", "total_tokens") == 60, "legacy JavaScript cache version and byte offset migrate without duplicate history");
            // Unparseable cache content is expected to be discarded and the totals rebuilt from
            // the log to the same 170.
            File.WriteAllText(Path.Combine(legacy.DataDir, "cache-v1.json"), "{broken", Utf8);
            legacy.Scanner = new LocalScanner(legacy.Home, legacy.DataDir);
            root = legacy.Scan();
            Assert(Count(root, "totals", "total_tokens") == 170, "corrupt cache rebuilds from source logs");

            // Logs are found again on every scan. A subfolder log adds 22 to 11 for 33, moving a
            // log from active to archive keeps 33, and deleting one drops its 22.
            Fixture lifecycle = new Fixture("file-lifecycle");
            lifecycle.Put(Event(10, 5, 1, 0, Today) + "\n");
            root = lifecycle.Scan();
            // The new log sits in a subfolder of sessions, so discovery has to recurse.
            string nestedLog = Path.Combine(lifecycle.Active, "nested", "rollout-" + OtherId + ".jsonl");
            Directory.CreateDirectory(Path.GetDirectoryName(nestedLog));
            File.WriteAllText(nestedLog, Event(20, 15, 2, 1, Today) + "\n", Utf8);
            root = lifecycle.Scan();
            Assert(Data.N(root, "fileCount") == 2 && Count(root, "totals", "total_tokens") == 33, "new nested log discovered on next scan");
            File.Move(lifecycle.FilePath, Path.Combine(lifecycle.Archive, Path.GetFileName(lifecycle.FilePath)));
            root = lifecycle.Scan();
            Assert(Data.N(root, "fileCount") == 2 && Count(root, "totals", "total_tokens") == 33, "moving active log into archive preserves exact totals");
            File.Delete(nestedLog);
            root = lifecycle.Scan();
            Assert(Data.N(root, "fileCount") == 1 && Count(root, "totals", "total_tokens") == 11, "deleted log removed from cached aggregate");

            Fixture sameSize = new Fixture("same-size-replacement");
            sameSize.Put(Event(10, 5, 1, 0, Today) + "\n");
            root = sameSize.Scan();
            long originalSize = new FileInfo(sameSize.FilePath).Length;
            DateTime originalTime = File.GetLastWriteTimeUtc(sameSize.FilePath);
            // Same byte length and day but a different token total must not be served from a stale cache.
            sameSize.Put(Event(20, 5, 1, 0, Today) + "\n");
            // Moves the write time forward one second so the timestamps differ while the length
            // does not. 10 and 20 have the same digit count, and the expected total is 20 + 1.
            File.SetLastWriteTimeUtc(sameSize.FilePath, originalTime.AddSeconds(1));
            root = sameSize.Scan();
            Assert(new FileInfo(sameSize.FilePath).Length == originalSize && Count(root, "totals", "total_tokens") == 21,
                "same-size source replacement rebuilds instead of serving stale cached totals");

            // Id's log gives 110, then a duplicate, then +100 to 210, then a regression to 22,
            // then +13 to 35, for 223. OtherId adds 77 for 300, and the archive copy counts as one
            // duplicate file.
            Fixture oracle = new Fixture("oracle");
            oracle.Title(Id, "索引标题");
            oracle.Put(Event(100, 80, 10, 2, Today.AddDays(-1)) + "\n" + Event(100, 80, 10, 2, Today.AddDays(-1)) + "\n" +
                Event(180, 150, 30, 8, Today) + "\n" + Event(20, 10, 2, 0, Today) + "\n" + Event(30, 15, 5, 1, Today) + "\n");
            File.Copy(oracle.FilePath, Path.Combine(oracle.Archive, Path.GetFileName(oracle.FilePath)));
            File.WriteAllText(Path.Combine(oracle.Active, "rollout-" + OtherId + ".jsonl"), Event(70, 60, 7, 3, Today) + "\n", Utf8);
            MakeDb(Path.Combine(oracle.Home, "state_10.sqlite"), "同快照 SQLite 标题🙂");
            root = oracle.Scan();
            // The serialized scan result and a JSON report in the reports folder under Data.Root
            // record the fixture paths and the local date, so the fixture can be examined outside
            // this run.
            string nativeJson = Path.Combine(oracle.Base, "native-result.json");
            File.WriteAllText(nativeJson, Json.Serialize(root), Utf8);
            string reports = Path.Combine(Data.Root, "reports");
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, "lean-scanner-fixtures.json"), Json.Serialize(new Dictionary<string, object> {
                { "FixtureRoot", Root }, { "OracleHome", oracle.Home }, { "OracleNativeResult", nativeJson },
                { "OracleLegacyData", Path.Combine(oracle.Base, "legacy-data") }, { "LocalToday", Today.ToString("yyyy-MM-dd") },
                { "Note", "Isolated synthetic fixtures only. NativeResult updatedAt is expected to differ from the old implementation." } }), Utf8);
            Assert(Count(root, "totals", "total_tokens") == 300 && Data.N(root, "duplicateFiles") == 1, "stable old-new comparison fixture has independently expected total");
        }

        /// <summary>
        /// Null-terminated UTF-8 bytes, the string form the SQLite C API takes for paths and SQL.
        /// </summary>
        private static byte[] Z(string value) { return Encoding.UTF8.GetBytes(value + "\0"); }
        /// <summary>
        /// Creates a threads table in which Id is named by title and OtherId has an empty name.
        /// CREATE fails if the file already has that table, so each call needs a new path.
        /// </summary>
        private static void MakeDb(string path, string title)
        {
            IntPtr db = IntPtr.Zero, error = IntPtr.Zero;
            try
            {
                // Flags 6 are SQLITE_OPEN_READWRITE | SQLITE_OPEN_CREATE, which create the file
                // when none exists.
                int rc = sqlite3_open_v2(Z(path), out db, 6, IntPtr.Zero);
                if (rc != 0) throw new Exception("Fixture SQLite open failed: " + rc);
                // The title is embedded as a SQL literal with its single quotes doubled, so a
                // quote in a title cannot end the string early.
                string sql = "CREATE TABLE threads(id TEXT PRIMARY KEY, name TEXT);" +
                    "INSERT INTO threads VALUES ('" + Id + "','" + title.Replace("'", "''") + "');" +
                    "INSERT INTO threads VALUES ('" + OtherId + "','');";
                rc = sqlite3_exec(db, Z(sql), IntPtr.Zero, IntPtr.Zero, out error);
                if (rc != 0) throw new Exception("Fixture SQLite write failed: " + rc);
            }
            finally
            {
                // SQLite can return a handle even when open fails, so the handle is closed
                // whenever it is set, and any error text is freed with sqlite3_free.
                if (error != IntPtr.Zero) sqlite3_free(error);
                if (db != IntPtr.Zero) sqlite3_close(db);
            }
        }
    }
}
