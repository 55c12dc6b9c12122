/*
 * Exercises AccountClient's quota and account normalizers and its ResponseSession reply tracker
 * against hand-written JSON. Each assertion is sent to the caller-supplied check delegate with a
 * message, so a failure is reported rather than thrown. The session cases feed replies keyed by id
 * 1, 2 and 3 (initialize, then quota, then cumulative usage) in various orders, with errors,
 * duplicates and timeouts. They then inspect Done, Snapshot() and any published snapshots.
 */
namespace PearlMonitor
{
    using System;
    using System.Collections.Generic;
    internal static class AccountClientTests
    {
        /// <summary>
        /// JavaScriptSerializer.DeserializeObject turns JSON objects into Dictionary&lt;string,
        /// object&gt; and arrays into object[], which the casts in these helpers rely on.
        /// </summary>
        private static Dictionary<string, object> Json(string text) { return (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text); }
        private static object[] Buckets(Dictionary<string, object> data) { return (object[])data["buckets"]; }
        /// <summary>
        /// Returns the first window of the first bucket, so it throws if the normalized result has
        /// no buckets; it is only called where a bucket is expected.
        /// </summary>
        private static Dictionary<string, object> FirstWindow(Dictionary<string, object> data) { return (Dictionary<string, object>)((object[])((Dictionary<string, object>)Buckets(data)[0])["windows"])[0]; }
        internal static void Run(Action<bool, string> check)
        {
            // A fixed UTC instant keeps the observedAt comparisons deterministic; the later
            // AddSeconds offsets let the checks tell each reply's timestamp apart.
            DateTime now = new DateTime(2026, 11, 11, 12, 34, 56, DateTimeKind.Utc);
            // The codex bucket carries primary and secondary windows, and "other" carries a single
            // 0% window, so two buckets are expected; 0 and 100 both pass as in-range boundaries.
            var q = AccountClient.NormalizeQuota(Json(@"{""rateLimitsByLimitId"":{""codex"":{""limitId"":""codex-pro"",""limitName"":""订阅额度"",""primary"":{""usedPercent"":22.5,""windowDurationMins"":300,""resetsAt"":1800000000},""secondary"":{""usedPercent"":100,""windowDurationMins"":10080}},""other"":{""primary"":{""usedPercent"":0}}}}"), now);
            check(Buckets(q).Length == 2 && ((object[])((Dictionary<string, object>)Buckets(q)[0])["windows"]).Length == 2, "account RPC retains every quota bucket and independent window");
            check((string)((Dictionary<string, object>)Buckets(q)[0])["label"] == "订阅额度" && Convert.ToDouble(FirstWindow(q)["usedPercent"]) == 22.5, "account RPC preserves UTF-8 labels and fractional quota");
            check((string)q["observedAt"] == now.ToString("o", System.Globalization.CultureInfo.InvariantCulture), "account RPC timestamps correspond to each response observation");
            var legacy = AccountClient.NormalizeQuota(Json(@"{""rateLimits"":{""primary"":{""usedPercent"":0}}}"), now);
            // Indexing the Dictionary with a missing key would throw, so this check also requires
            // duration and reset keys to be present with null values.
            check(Buckets(legacy).Length == 1 && FirstWindow(legacy)["windowDurationMins"] == null && FirstWindow(legacy)["resetsAt"] == null, "account RPC supports legacy rateLimits with unknown duration/reset");
            // Every bucket here pairs one out-of-range value (-1 or 101) with one non-numeric
            // value (a string or a boolean), and both buckets are expected to disappear entirely.
            var invalid = AccountClient.NormalizeQuota(Json(@"{""rateLimitsByLimitId"":{""x"":{""primary"":{""usedPercent"":-1},""secondary"":{""usedPercent"":""50""}},""y"":{""primary"":{""usedPercent"":101},""secondary"":{""usedPercent"":true}}}}"), now);
            check(Buckets(invalid).Length == 0, "account RPC rejects invalid percentages instead of inventing a quota");
            check(Buckets(AccountClient.NormalizeQuota(Json("{}"), now)).Length == 0, "account RPC valid empty quota result is distinct from connection failure");
            var large = AccountClient.NormalizeAccount(Json(@"{""summary"":{""lifetimeTokens"":4512267667}}"), now);
            // Unboxing with (long) succeeds only if the stored value is boxed exactly as a long,
            // so this also pins the stored type.
            check((long)large["lifetimeTokens"] == 4512267667L, "account RPC preserves token counts beyond Int32");
            // 9007199254740991 is 2^53−1; the loop below expects 2^53 itself to be rejected.
            check((long)AccountClient.NormalizeAccount(Json("{\"summary\":{\"lifetimeTokens\":9007199254740991}}"), now)["lifetimeTokens"] == 9007199254740991L, "account RPC preserves largest prior safe-integer count exactly");
            // Each bad count must surface as ArgumentException; any other exception type would
            // escape Run instead of failing a check.
            foreach (string invalidCount in new[] { "-1", "0.5", "9007199254740992", "\"123\"", "true", "null" })
            {
                bool rejected = false;
                try { AccountClient.NormalizeAccount(Json("{\"summary\":{\"lifetimeTokens\":" + invalidCount + "}}"), now); }
                catch (ArgumentException) { rejected = true; }
                check(rejected, "account RPC rejects invalid cumulative count " + invalidCount);
            }
            var session = new AccountClient.ResponseSession();
            // A message without an id is a notification: Accept returns false and the session
            // stays open.
            check(!session.Accept(Json(@"{""method"":""notice"",""params"":{}}"), now) && !session.Done, "account RPC ignores notifications before initialize");
            check(session.Accept(Json(@"{""id"":1,""result"":{}}"), now), "account RPC initializes a single shared session");
            // The usage reply (id 3) arrives before the quota reply (id 2), so it must be stored
            // while Done stays false.
            session.Accept(Json(@"{""id"":3,""result"":{""summary"":{""lifetimeTokens"":1234567890}}}"), now);
            check(!session.Done && session.Snapshot().Account != null, "account RPC accepts out-of-order usage without waiting to store it");
            // The quota error arrives one second later and completes the session. It must leave
            // the already stored account value and its empty AccountError intact.
            session.Accept(Json(@"{""id"":2,""error"":{""code"":1}}"), now.AddSeconds(1));
            AccountSnapshot partial = session.Snapshot();
            check(session.Done && partial.Account != null && partial.AccountError == "" && partial.Quota == null && partial.QuotaError != "", "account RPC quota failure preserves independent successful cumulative value");
            var failedQuota = new AccountClient.ResponseSession();
            failedQuota.Accept(Json(@"{""id"":1,""result"":{}}"), now);
            failedQuota.Accept(Json(@"{""id"":2,""result"":{""rateLimits"":{""primary"":{""usedPercent"":50}}}}"), now);
            // The timeout text goes only to the endpoint still unresolved (the account). The quota
            // that already arrived keeps an empty error.
            failedQuota.FailPending("timeout");
            AccountSnapshot timedOut = failedQuota.Snapshot();
            check(timedOut.Quota != null && timedOut.QuotaError == "" && timedOut.Account == null && timedOut.AccountError == "timeout", "account RPC timeout preserves successful quota and marks only missing response");
            failedQuota.Accept(Json(@"{""id"":3,""result"":{""summary"":{""lifetimeTokens"":999}}}"), now);
            check(failedQuota.Snapshot().Account == null, "account RPC ignores late response after timeout");
            var initFail = new AccountClient.ResponseSession();
            // When initialize fails, neither read can be issued, so both error fields are expected
            // to be non-empty.
            initFail.Accept(Json(@"{""id"":1,""error"":{""code"":1}}"), now);
            check(initFail.Done && initFail.Snapshot().QuotaError != "" && initFail.Snapshot().AccountError != "", "account RPC initialization failure marks both independent reads unavailable");
            var zero = new AccountClient.ResponseSession();
            zero.Accept(Json(@"{""id"":1,""result"":{}}"), now);
            zero.Accept(Json(@"{""id"":2,""result"":{}}"), now);
            // Zero tokens is a valid count, and the two-second offset makes the account's
            // observedAt differ from the quota's.
            zero.Accept(Json(@"{""id"":3,""result"":{""summary"":{""lifetimeTokens"":0}}}"), now.AddSeconds(2));
            AccountSnapshot zeroSnapshot = zero.Snapshot();
            check(zeroSnapshot.Quota != null && zeroSnapshot.Account != null && (string)zeroSnapshot.Quota["observedAt"] != (string)zeroSnapshot.Account["observedAt"] && (long)zeroSnapshot.Account["lifetimeTokens"] == 0L, "account RPC allows zero usage and independent response timestamps");
            var published = new List<AccountSnapshot>();
            // Each published snapshot carries only the endpoint that just resolved, so the quota
            // publication has a null Account with no error.
            var observed = new AccountClient.ResponseSession(delegate (AccountSnapshot value) { published.Add(value); });
            observed.Accept(Json(@"{""id"":1,""result"":{}}"), now);
            observed.Accept(Json(@"{""id"":2,""result"":{""rateLimits"":{""primary"":{""usedPercent"":25}}}}"), now);
            check(published.Count == 1 && published[0].Quota != null && published[0].Account == null && published[0].AccountError == "" && !observed.Done, "account RPC publishes fast quota while cumulative response is still pending");
            // A second id-2 reply must neither republish nor count as a new resolution.
            observed.Accept(Json(@"{""id"":2,""result"":{}}"), now.AddSeconds(1));
            check(published.Count == 1, "account RPC does not publish duplicate endpoint replies");
            // These writes go to the published copy, including a nested window; the session's own
            // snapshot must still read 25 and the default source.
            FirstWindow(published[0].Quota)["usedPercent"] = 99d;
            published[0].Quota["source"] = "mutated";
            check(Convert.ToDouble(FirstWindow(observed.Snapshot().Quota)["usedPercent"]) == 25 && (string)observed.Snapshot().Quota["source"] == "Codex app-server", "account RPC callback dictionaries and nested arrays cannot mutate internal state");
            observed.Accept(Json(@"{""id"":3,""result"":{""summary"":{""lifetimeTokens"":100}}}"), now.AddSeconds(2));
            check(published.Count == 2 && published[1].Account != null && published[1].Quota == null && published[1].QuotaError == "" && observed.Done, "account RPC publishes each endpoint exactly once and final snapshot retains both");
            // The observer throws on every publish, yet both replies must still be recorded and
            // the session must finish.
            var failingObserver = new AccountClient.ResponseSession(delegate (AccountSnapshot value) { throw new InvalidOperationException("observer fixture"); });
            failingObserver.Accept(Json(@"{""id"":1,""result"":{}}"), now);
            failingObserver.Accept(Json(@"{""id"":2,""result"":{}}"), now);
            failingObserver.Accept(Json(@"{""id"":3,""result"":{""summary"":{""lifetimeTokens"":1}}}"), now);
            check(failingObserver.Done && failingObserver.Snapshot().Quota != null && failingObserver.Snapshot().Account != null, "account RPC observer failure cannot discard a successful response");
            var timed = new List<AccountSnapshot>();
            var deadline = new AccountClient.ResponseSession(delegate (AccountSnapshot value) { timed.Add(value); });
            deadline.Accept(Json(@"{""id"":1,""result"":{}}"), now);
            deadline.Accept(Json(@"{""id"":2,""result"":{}}"), now);
            // The first FailPending publishes the account timeout, giving two publications in
            // total. The second call finds nothing pending, so "again" is never published or
            // stored.
            deadline.FailPending("timeout");
            deadline.FailPending("again");
            check(timed.Count == 2 && timed[1].Quota == null && timed[1].QuotaError == "" && timed[1].AccountError == "timeout", "account RPC deadline publishes only the unresolved endpoint once");
        }
    }
}
