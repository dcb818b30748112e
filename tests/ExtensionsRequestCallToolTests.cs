/*
 * Checks that SetName writes the name and returns the same request, so chained calls leave the
 * last name set.
 */
using com.MelreLix.McpPlugin.Common.Model;

namespace com.MelreLix.McpPlugin.Tests
{
    public class ExtensionsRequestCallToolTests
    {
        [Fact]
        public void SetNameChainsOnTheSameInstance()
        {
            var request = new RequestCallTool();

            var named = request.SetName("first").SetName("second");

            Assert.Same(request, named);
            Assert.Equal("second", request.Name);
        }
    }
}
