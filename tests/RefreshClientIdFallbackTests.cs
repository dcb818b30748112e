/*
 * Checks when a failed token refresh counts as a client-id mismatch, and how candidate client ids
 * are ordered for retrying.
 */
namespace com.MelreLix.McpPlugin.Tests
{
    public class RefreshClientIdFallbackTests
    {
        static TokenRefreshResult Failed(TokenRefreshFailureKind kind, string reason = null) =>
            new TokenRefreshResult { Succeeded = false, FailureKind = kind, FailureReason = reason };

        [Fact]
        public void ClientIdMismatchFailuresAreMismatches()
        {
            Assert.True(RefreshClientIdFallback.IsClientIdMismatch(Failed(TokenRefreshFailureKind.ClientIdMismatch)));
            // An invalid-grant failure also counts when its reason mentions the mismatch, here
            // written in mixed case.
            Assert.True(RefreshClientIdFallback.IsClientIdMismatch(
                Failed(TokenRefreshFailureKind.InvalidGrant, "invalid_grant: Client_ID Does Not Match the refresh token")));
        }

        [Fact]
        public void OtherResultsAreNotMismatches()
        {
            Assert.False(RefreshClientIdFallback.IsClientIdMismatch(Failed(TokenRefreshFailureKind.InvalidGrant, "token expired")));
            Assert.False(RefreshClientIdFallback.IsClientIdMismatch(Failed(TokenRefreshFailureKind.InvalidGrant)));
            // A succeeded result is not a mismatch, even though its kind says ClientIdMismatch.
            Assert.False(RefreshClientIdFallback.IsClientIdMismatch(new TokenRefreshResult
            {
                Succeeded = true,
                FailureKind = TokenRefreshFailureKind.ClientIdMismatch,
            }));
            Assert.False(RefreshClientIdFallback.IsClientIdMismatch(null));
        }

        [Fact]
        public void OrderPutsTheSiblingThenEnrollFirstAndLeavesTheDefaultOut()
        {
            // With unity-mcp-cli as the current id, its sibling plugin id comes first, then
            // agd_enroll, then the other defaults, and unity-mcp-cli itself is absent.
            var ordered = RefreshClientIdFallback.Order(RefreshClientIdFallback.DefaultFirstPartyClientIds, "unity-mcp-cli");

            Assert.Equal(new[]
            {
                "unity-mcp-plugin", "agd_enroll", "unreal-mcp-plugin", "unreal-mcp-cli",
                "godot-mcp-plugin", "godot-cli", "brutal-cli", "ai-game-dev-app",
            }, ordered);
        }

        [Fact]
        public void OrderTrimsDeduplicatesAndDropsBlankIds()
        {
            // Trimming makes " b " and "b" one id and turns "x " into the excluded x. Null and
            // blank entries vanish, leaving b then a.
            var ordered = RefreshClientIdFallback.Order(new[] { " b ", null, "  ", "a", "b", "x " }, "x");

            Assert.Equal(new[] { "b", "a" }, ordered);
        }
    }
}
