/*
 * A mutable request model that carries a single settable tool name.
 */
namespace com.MelreLix.McpPlugin.Common.Model
{
    public class RequestCallTool
    {
        public string Name { get; set; }
    }
}
