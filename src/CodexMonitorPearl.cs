/*
 * Reads thread titles from a SQLite file through the Windows system SQLite library, and sorts JSON
 * text into three kinds: token-count events, other JSON, and invalid input. NativeSqlite opens the
 * file read-only and steps one query over the threads table. It copies id and title pairs into the
 * caller's dictionary only after the query has run to completion. JsonEventProbe first binds the
 * bytes with the data contract JSON serializer. If that throws, a hand-written grammar checker
 * decides whether the text is still well-formed JSON. AccountSnapshot holds quota and account
 * dictionaries next to an error string for each.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;

namespace PearlMonitor
{
    /// <summary>
    /// The error fields start as empty strings, so readers see an empty string rather than null
    /// until one is set.
    /// </summary>
    internal sealed class AccountSnapshot
    {
        internal Dictionary<string, object> Quota;
        internal Dictionary<string, object> Account;
        internal string QuotaError = "";
        internal string AccountError = "";
    }

    internal static class NativeSqlite
    {
        /// <summary>
        /// These are SQLite's read-only open flag and the SQLITE_ROW and SQLITE_DONE codes that
        /// sqlite3_step returns.
        /// </summary>
        private const int ReadOnly = 0x00000001;
        private const int Row = 100;
        private const int Done = 101;

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(byte[] file, out IntPtr database, int flags, IntPtr vfs);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(IntPtr database);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_busy_timeout(IntPtr database, int milliseconds);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(IntPtr database, byte[] sql, int bytes, out IntPtr statement, IntPtr tail);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(IntPtr statement);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(IntPtr statement);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr sqlite3_column_text(IntPtr statement, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_bytes(IntPtr statement, int column);

        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_type(IntPtr statement, int column);

        /// <summary>
        /// The native API reads NUL-terminated C strings, so a terminator is appended. Callers that
        /// also pass a byte length use Length - 1 so the terminator is left out.
        /// </summary>
        private static byte[] Utf8(string value)
        {
            return Encoding.UTF8.GetBytes(value + "\0");
        }

        /// <summary>
        /// Type 3 is SQLITE_TEXT, so an integer, NULL or blob column yields null. The byte count is
        /// read after sqlite3_column_text, so it is the UTF-8 length of that text. The bytes are
        /// copied at once, before the next step can move the native buffer.
        /// </summary>
        private static string Text(IntPtr statement, int column)
        {
            if (sqlite3_column_type(statement, column) != 3)
            {
                return null;
            }

            IntPtr value = sqlite3_column_text(statement, column);
            int count = sqlite3_column_bytes(statement, column);
            if (value == IntPtr.Zero)
            {
                return null;
            }
            if (count == 0)
            {
                return "";
            }

            byte[] bytes = new byte[count];
            Marshal.Copy(value, bytes, 0, count);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Returns false if opening, preparing or stepping fails, or if the native library cannot
        /// be loaded, and in that case leaves destination untouched. Keys are lowercased, and a
        /// later row overrides an earlier one with the same id. For example, rows ("AB", " Fix ")
        /// and ("ab", "Two") leave the single entry "ab" → "Two".
        /// </summary>
        internal static bool TryReadTitles(string file, IDictionary<string, string> destination)
        {
            IntPtr database = IntPtr.Zero;
            IntPtr statement = IntPtr.Zero;
            try
            {
                if (sqlite3_open_v2(Utf8(file), out database, ReadOnly, IntPtr.Zero) != 0) return false;
                // If another process holds a lock, SQLite waits up to one second before a step
                // gives up with a busy result.
                if (sqlite3_busy_timeout(database, 1000) != 0) return false;

                byte[] sql = Utf8("SELECT id, name FROM threads WHERE name IS NOT NULL AND name <> ''");
                if (sqlite3_prepare_v2(database, sql, sql.Length - 1, out statement, IntPtr.Zero) != 0) return false;

                Dictionary<string, string> loaded = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int result;
                while ((result = sqlite3_step(statement)) == Row)
                {
                    string id = Text(statement, 0);
                    string title = Text(statement, 1);
                    if (id != null && !string.IsNullOrWhiteSpace(title))
                    {
                        loaded[id.ToLowerInvariant()] = title.Trim();
                    }
                }
                // Any end other than DONE, such as a busy or error code, throws away every row
                // loaded so far.
                if (result != Done) return false;

                // Merging only after a complete read keeps partial results out of destination.
                // Entries already there for other ids are kept.
                foreach (KeyValuePair<string, string> item in loaded) destination[item.Key] = item.Value;
                return true;
            }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
            finally
            {
                // The statement is finalized before the database is closed, because closing a
                // connection that still has unfinalized statements fails.
                if (statement != IntPtr.Zero) sqlite3_finalize(statement);
                if (database != IntPtr.Zero) sqlite3_close(database);
            }
        }
    }

    /// <summary>
    /// Classify returns 1 for a token-count event, 0 for any other well-formed JSON, and -1 for
    /// text that is not JSON.
    /// </summary>
    internal sealed class JsonEventProbe
    {
        /// <summary>
        /// Only the root "type" and the nested "payload.type" are bound. All other members are
        /// ignored.
        /// </summary>
        [DataContract]
        private sealed class RootKind
        {
            [DataMember(Name = "type")] public string Type { get; set; }
            [DataMember(Name = "payload")] public PayloadKind Payload { get; set; }
        }

        [DataContract]
        private sealed class PayloadKind
        {
            [DataMember(Name = "type")] public string Type { get; set; }
        }

        /// <summary>
        /// MaxDepth 256 roughly matches the nesting limit in JsonSyntax. The other limits are
        /// raised to int.MaxValue, apart from the 64 KB per-read limit.
        /// </summary>
        private static readonly XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas
        {
            MaxDepth = 256,
            MaxStringContentLength = int.MaxValue,
            MaxArrayLength = int.MaxValue,
            MaxBytesPerRead = 64 * 1024,
            MaxNameTableCharCount = int.MaxValue
        };
        /// <summary>
        /// The serializer takes no known types and no surrogate, allows an unlimited object graph,
        /// and does not emit type information.
        /// </summary>
        private readonly DataContractJsonSerializer serializer = new DataContractJsonSerializer(
            typeof(RootKind), null, int.MaxValue, false, null, false);

        /// <summary>
        /// A recursive-descent checker that shares one cursor, at, across all its methods. Each
        /// method moves past what it accepts and returns false at the first error. Because the
        /// cursor is never reset, an instance serves one Valid call.
        /// </summary>
        private sealed class JsonSyntax
        {
            private readonly string text;
            private int at;

            internal JsonSyntax(string text) { this.text = text; }

            /// <summary>
            /// The whole text must be one value with only whitespace around it. For example, "1 2"
            /// fails because the cursor stops at the 2.
            /// </summary>
            internal bool Valid()
            {
                White();
                if (!Value(0)) return false;
                White();
                return at == text.Length;
            }

            /// <summary>
            /// Only the four JSON whitespace characters are skipped. Other Unicode spaces are not.
            /// </summary>
            private void White()
            {
                while (at < text.Length && (text[at] == ' ' || text[at] == '\t'
                    || text[at] == '\r' || text[at] == '\n')) at++;
            }

            private bool Eat(char c)
            {
                if (at >= text.Length || text[at] != c) return false;
                at++;
                return true;
            }

            /// <summary>
            /// The length test comes first, so a cut-off "tru" fails without reading past the end.
            /// For "trueX", this accepts "true" and the caller then rejects the X.
            /// </summary>
            private bool Literal(string value)
            {
                if (text.Length - at < value.Length
                    || string.CompareOrdinal(text, at, value, 0, value.Length) != 0) return false;
                at += value.Length;
                return true;
            }

            private static bool Digit(char c) { return c >= '0' && c <= '9'; }

            /// <summary>
            /// The first character picks the rule, and anything unexpected goes to Number, which
            /// rejects it. Containers pass depth + 1 to their members, so nesting that goes past
            /// 256 levels fails.
            /// </summary>
            private bool Value(int depth)
            {
                if (depth > 256 || at >= text.Length) return false;
                char c = text[at];
                if (c == '"') return Quoted();
                if (c == '{') return Object(depth + 1);
                if (c == '[') return Array(depth + 1);
                if (c == 't') return Literal("true");
                if (c == 'f') return Literal("false");
                if (c == 'n') return Literal("null");
                return Number();
            }

            private bool Quoted()
            {
                if (!Eat('"')) return false;
                while (true)
                {
                    if (at >= text.Length) return false;
                    char c = text[at++];
                    if (c == '"') return true;
                    // RFC 8259 forbids raw C0 controls inside strings, even though .NET tolerates them.
                    if (c < ' ') return false;
                    if (c != '\\') continue;
                    if (at == text.Length) return false;
                    c = text[at++];
                    if (c == 'u')
                    {
                        if (text.Length - at < 4) return false;
                        int end = at + 4;
                        while (at < end)
                        {
                            char h = text[at];
                            if (!Digit(h) && !(h >= 'a' && h <= 'f') && !(h >= 'A' && h <= 'F')) return false;
                            at++;
                        }
                    }
                    else if (c != '"' && c != '\\' && c != '/' && c != 'b'
                        && c != 'f' && c != 'n' && c != 'r' && c != 't') return false;
                }
            }

            /// <summary>
            /// Value calls this with the cursor on '{', so the first step skips it. Keys must be
            /// quoted strings. After a comma the loop requires another key, so {"a":1,} is
            /// rejected.
            /// </summary>
            private bool Object(int depth)
            {
                at++;
                White();
                if (Eat('}')) return true;
                while (true)
                {
                    if (!Quoted()) return false;
                    White();
                    if (!Eat(':')) return false;
                    White();
                    if (!Value(depth)) return false;
                    White();
                    if (Eat('}')) return true;
                    if (!Eat(',')) return false;
                    White();
                }
            }

            /// <summary>
            /// After a comma another value is required, so [1,] fails when Number meets ']'.
            /// </summary>
            private bool Array(int depth)
            {
                at++;
                White();
                if (Eat(']')) return true;
                while (true)
                {
                    if (!Value(depth)) return false;
                    White();
                    if (Eat(']')) return true;
                    if (!Eat(',')) return false;
                    White();
                }
            }

            /// <summary>
            /// A leading 0 takes no more digits, so in [01] the 1 is left over and the array fails.
            /// A fraction or exponent needs at least one digit. For example, "-0.5e+3" passes,
            /// while "1.", "1e" and "+1" fail.
            /// </summary>
            private bool Number()
            {
                Eat('-');
                if (at >= text.Length) return false;
                if (text[at] == '0') at++;
                else if (text[at] >= '1' && text[at] <= '9')
                    while (at < text.Length && Digit(text[at])) at++;
                else return false;
                if (Eat('.'))
                {
                    int begin = at;
                    while (at < text.Length && Digit(text[at])) at++;
                    if (begin == at) return false;
                }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
                {
                    at++;
                    if (at < text.Length && (text[at] == '+' || text[at] == '-')) at++;
                    int begin = at;
                    while (at < text.Length && Digit(text[at])) at++;
                    if (begin == at) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Any of the caught exceptions falls through to the grammar check. That check tells JSON
        /// the serializer could not bind to RootKind (result 0) apart from text that is not JSON at
        /// all (result -1).
        /// </summary>
        internal int Classify(byte[] bytes)
        {
            try
            {
                using (XmlDictionaryReader reader = JsonReaderWriterFactory.CreateJsonReader(
                    bytes, 0, bytes.Length, Encoding.UTF8, quotas, null))
                {
                    RootKind root = (RootKind)serializer.ReadObject(reader);
                    // Read to EOF so .NET's syntax scanner reaches any malformed trailing bytes.
                    while (reader.Read()) { }
                    // Both type checks are exact, case-sensitive string comparisons.
                    return root != null && root.Type == "event_msg" && root.Payload != null
                        && root.Payload.Type == "token_count" ? 1 : 0;
                }
            }
            catch (SerializationException) { }
            catch (XmlException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            // The bytes are decoded as UTF-8 and checked against the JSON grammar on their own,
            // with no binding.
            string value = Encoding.UTF8.GetString(bytes);
            return new JsonSyntax(value).Valid() ? 0 : -1;
        }
    }
}
