namespace com.MelreLix.McpPlugin
{
    public class TokenRefreshResult
    {
        public bool Succeeded { get; set; }
        public TokenRefreshFailureKind FailureKind { get; set; }
        /// <summary>The OAuth error_description of a failed refresh.</summary>
        public string FailureReason { get; set; }
    }
}
