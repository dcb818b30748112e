/*
 * Exercises the main pieces in order. Two overlapping requests are begun and then ended through
 * their disposable handles. A tool-call request is named fluently, and the first-party client ids
 * are printed.
 */
using System;
using com.MelreLix.McpPlugin.Common.Model;

namespace com.MelreLix.McpPlugin.Example
{
    public static class Program
    {
        public static void Main()
        {
            var activity = new McpRequestActivity();
            var first = activity.BeginRequest();
            var second = activity.BeginRequest();
            Console.WriteLine($"In flight: {activity.InFlightCount}, idle: {activity.IdleDuration}");
            // Disposing both handles lets the in-flight count drop back to zero before the second
            // printout.
            first.Dispose();
            second.Dispose();
            Console.WriteLine($"After both ended: in flight {activity.InFlightCount}, idle {activity.IdleDuration}");

            var request = new RequestCallTool().SetName("echo");
            Console.WriteLine($"Tool call named: {request.Name}");

            Console.WriteLine($"First-party client ids: {string.Join(", ", RefreshClientIdFallback.DefaultFirstPartyClientIds)}");
        }
    }
}
