/*
 * Extension that sets a RequestCallTool's Name in place and returns the same instance for
 * chaining.
 */
using System.Text.Json;
using com.MelreLix.McpPlugin.Common.Model;
using R3;

namespace com.MelreLix.McpPlugin
{
    public static class ExtensionsRequestCallTool
    {
        public static RequestCallTool SetName(this RequestCallTool data, string name)
        {
            data.Name = name;
            return data;
        }
    }
}
