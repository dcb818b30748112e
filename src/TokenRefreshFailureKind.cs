/*
 * Says why a token refresh failed; None, with value zero, is the default.
 */
namespace com.MelreLix.McpPlugin
{
    public enum TokenRefreshFailureKind
    {
        None,
        InvalidGrant,
        ClientIdMismatch,
    }
}
