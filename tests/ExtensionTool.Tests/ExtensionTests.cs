/*
 * Checks the plug-in's extensions through what they log. Each test hooks a list to the log source
 * before any lifecycle call, then asserts on the message count, the error flag and the exact text.
 * The cases cover parsing of the command-line switch, the version gate at 4.0.0, and how Ready
 * differs between desktop and command-line sessions.
 */
using Dynamo.Extensions;
using Dynamo.Logging;
using Dynamo.Models;
using Dynamo.Wpf.Extensions;
using System;
using System.Collections.Generic;
using Xunit;

namespace Dynamo.MCP.Tests
{
    public class ExtensionTests
    {
        /// <summary>
        /// Collects what a log source raises, as the host's log would.
        /// </summary>
        internal static List<ILogMessage> Log(ILogSource source)
        {
            var messages = new List<ILogMessage>();
            // The list fills as later calls log, so it must be hooked up before Startup or early
            // messages are lost.
            source.MessageLogged += messages.Add;
            return messages;
        }

        /// <summary>
        /// Only the whole switch counts, in any letter case and at any position. An "=true" suffix,
        /// a shortened name and a single dash are all rejected, and a null entry must not throw.
        /// </summary>
        [Theory]
        [InlineData(true, "host.dll", "--dynamo-mcp-enable")]
        [InlineData(true, "--DYNAMO-MCP-Enable")]
        [InlineData(false, "--dynamo-mcp-enable=true")]
        [InlineData(false, "--dynamo-mcp")]
        [InlineData(false, null, "-dynamo-mcp-enable")]
        public void StartupPolicyCountsOnlyTheWholeSwitch(bool enabled, params string[] args)
        {
            Assert.Equal(enabled, McpStartupPolicy.IsEnabledForCliHost(args, out var reason));
            Assert.Equal(enabled ? "" : "a CLI host starts the MCP server only when launched with --dynamo-mcp-enable.", reason);
        }

        [Fact]
        public void StartupPolicyWithoutArgumentsIsNotEnabled()
        {
            // A null argument array counts as not enabled and still yields a reason, rather than
            // throwing.
            Assert.False(McpStartupPolicy.IsEnabledForCliHost(null, out var reason));
            Assert.Contains("--dynamo-mcp-enable", reason);
        }

        [Theory]
        [InlineData("3.6.0", true)]
        [InlineData("4.0.0", false)]
        public void StartupBelowFourLogsTheIncompatibilityAsAnError(string version, bool logged)
        {
            var extension = new McpExtension();
            var viewExtension = new McpViewExtension();
            var log = Log(extension);
            var viewLog = Log(viewExtension);

            extension.Startup(new StartupParams(Version.Parse(version)));
            viewExtension.Startup(new ViewStartupParams(Version.Parse(version)));

            foreach (var messages in new[] { log, viewLog })
            {
                // Both extensions apply the same gate: with 3.6.0 each logs exactly one error, and
                // with 4.0.0 neither logs anything.
                Assert.Equal(logged ? 1 : 0, messages.Count);
                if (logged)
                {
                    Assert.True(messages[0].IsError);
                    Assert.Contains("You need Dynamo Version 4.0.0 or higher", messages[0].Message);
                }
            }
        }

        [Fact]
        public void ReadyInADesktopSessionLogsNothing()
        {
            var extension = new McpExtension();
            var log = Log(extension);
            extension.Startup(new StartupParams(new Version(4, 0, 0)));

            // The command executive is null here, and a desktop Ready is expected to log nothing.
            extension.Ready(new ReadyParams(new DynamoModel(cliMode: false), null));
            extension.Shutdown();

            Assert.Empty(log);
        }

        [Fact]
        public void ReadyInACommandLineSessionWithoutTheSwitchSaysWhy()
        {
            var extension = new McpExtension();
            var log = Log(extension);
            extension.Startup(new StartupParams(new Version(4, 0, 0)));

            extension.Ready(new ReadyParams(new DynamoModel(cliMode: true), null));

            var message = Assert.Single(log);
            Assert.False(message.IsError);
            // The message is info, not an error: the policy's reason prefixed with "MCP: MCP
            // server not started: ".
            Assert.Equal("MCP: MCP server not started: a CLI host starts the MCP server only when launched with --dynamo-mcp-enable.", message.Message);
        }
    }
}
