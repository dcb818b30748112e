using System;
using System.Collections.Generic;
using System.Linq;

namespace com.MelreLix.McpPlugin
{
    /// <summary>
    /// Fix-on-mismatch for token refresh. A token's refresh_token is bound to the OAuth client_id it
    /// was minted under, and the refresh grant requires the refresh request to carry the SAME
    /// client_id. A refresh that fails with a client_id mismatch on one id is fixed by retrying the
    /// other registered first-party clients until one the refresh_token is actually bound to succeeds.
    /// </summary>
    public static class RefreshClientIdFallback
    {
        public const string EnrollClientId = "agd_enroll";
        public const string ClientIdMismatchDescription = "client_id does not match the refresh token";

        /// <summary>
        /// Sibling surfaces of one product — same product, different surface.
        /// </summary>
        private static readonly (string A, string B)[] SiblingPairs =
        {
            ("unity-mcp-plugin", "unity-mcp-cli"),
            ("unreal-mcp-plugin", "unreal-mcp-cli"),
            ("godot-mcp-plugin", "godot-cli"),
            ("brutal-mcp-plugin", "brutal-cli"),
        };

        /// <summary>
        /// "brutal-mcp-plugin" has a sibling pair but is not listed here, so it is never a default
        /// candidate.
        /// </summary>
        public static IReadOnlyList<string> DefaultFirstPartyClientIds { get; } = new[]
        {
            "unity-mcp-plugin",
            "unity-mcp-cli",
            "unreal-mcp-plugin",
            "unreal-mcp-cli",
            "godot-mcp-plugin",
            "godot-cli",
            "brutal-cli",
            "agd_enroll",
            "ai-game-dev-app",
        };

        /// <summary>OAuth error_description marker on a refresh_token client_id mismatch.</summary>
        private const string MismatchMarker = "client_id does not match";

        /// <summary>
        /// Only a substring is matched, ignoring case, so the marker also matches inside a longer
        /// error_description. A null text is never a mismatch.
        /// </summary>
        internal static bool IsClientIdMismatchText(string text) =>
            text != null && text.IndexOf(MismatchMarker, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>True only for the wrong–client_id refresh failure; every other failure stays terminal.</summary>
        internal static bool IsClientIdMismatch(TokenRefreshResult result) =>
            result != null
            && !result.Succeeded
            && (result.FailureKind == TokenRefreshFailureKind.ClientIdMismatch
                || (result.FailureKind == TokenRefreshFailureKind.InvalidGrant
                    && IsClientIdMismatchText(result.FailureReason)));

        /// <summary>Distinct, non-empty candidates other than <paramref name="defaultClientId"/>, with its sibling surface first (then enroll-only), then the rest in listed order.</summary>
        internal static IReadOnlyList<string> Order(IEnumerable<string> ids, string defaultClientId)
        {
            var unique = new List<string>();
            foreach (var id in ids)
            {
                // Ids are trimmed before comparing, so " unity-mcp-cli " and "unity-mcp-cli" count
                // as one candidate, and null or blank entries are dropped.
                var s = id?.Trim();
                // The id already in use is left out because retrying with it would repeat the same
                // mismatch.
                if (!string.IsNullOrEmpty(s)
                    && !string.Equals(s, defaultClientId, StringComparison.Ordinal)
                    && !unique.Contains(s))
                {
                    unique.Add(s);
                }
            }
            var ordered = new List<string>(unique.Count);
            // The sibling is tried before the enrolment client, so for "unity-mcp-cli" the order
            // starts "unity-mcp-plugin", then "agd_enroll". A null sibling is skipped, and an id
            // missing from the candidates adds nothing.
            foreach (var wanted in new[] { SiblingOf(defaultClientId), EnrollClientId })
            {
                if (wanted != null && unique.Remove(wanted))
                {
                    ordered.Add(wanted);
                }
            }
            // Whatever is left keeps the order it had in the input, so an empty input gives an
            // empty list.
            ordered.AddRange(unique);
            return ordered;
        }

        /// <summary>The other surface of the same product, or null when <paramref name="clientId"/> has none.</summary>
        private static string SiblingOf(string clientId)
        {
            // Comparison is exact and case-sensitive, and the first pair that matches wins.
            foreach (var (a, b) in SiblingPairs)
            {
                if (clientId == a) return b;
                if (clientId == b) return a;
            }
            return null;
        }
    }
}
