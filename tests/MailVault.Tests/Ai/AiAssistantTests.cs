using System.Net;
using System.Net.Sockets;
using Anthropic;
using MailVault.Core.Ai;
using MailVault.Core.Localization;
using Microsoft.AspNetCore.Builder;

namespace MailVault.Tests.Ai;

/// <summary>The Anthropic stand-in (stubs/AnthropicStandIn) on 127.0.0.1, a free port.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    private readonly WebApplication _app = AnthropicStandIn.StandIn.Build(["--urls", "http://127.0.0.1:0"]);
    public string Url => _app.Urls.First();
    public Task InitializeAsync() => _app.StartAsync();
    public async Task DisposeAsync() => await _app.DisposeAsync();
}

public class AiAssistantTests(StandInFixture server, MailFixture mail) : IClassFixture<StandInFixture>, IClassFixture<MailFixture>
{
    private AiAssistant Assistant(string key = "sk-test", string? url = null) =>
        new(new AiSettings { ApiKey = key }, mail.Shared(), new AnthropicClient { ApiKey = key, BaseUrl = url ?? server.Url, MaxRetries = 0 });

    [Fact]
    public async Task Ask_runs_the_tool_loop_and_cites_what_the_tools_found()
    {
        var ai = Assistant();
        var steps = new List<string>();
        var answer = await ai.AskAsync("Which invoice came?", new SyncProgress(steps.Add), CancellationToken.None);
        Assert.Equal(new[] { mail.Invoice, mail.Reply }, answer.ReferencedIds.Order());   // not the private one
        Assert.Contains($"[#{mail.Invoice}]", answer.Text);
        Assert.Equal(1, answer.ToolCalls);
        Assert.True(answer.InputTokens > 0 && answer.OutputTokens > 0);
        Assert.Contains(CoreText.F("Ai_Step_Search", "Which OR invoice OR came"), steps);
        Assert.True(ai.HasHistory);
        ai.Reset();
        Assert.False(ai.HasHistory);
    }

    [Fact]
    public async Task Errors_and_the_connection_test()
    {
        var rejected = await Assert.ThrowsAsync<InvalidOperationException>(() => Assistant("wrong").AskAsync("invoice", null, default));
        Assert.Equal(CoreText.T("Ai_KeyRejected"), rejected.Message);

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();
        var offline = await Assert.ThrowsAsync<InvalidOperationException>(() => Assistant(url: closed).AskAsync("invoice", null, default));
        Assert.StartsWith(CoreText.F("Ai_NoConnection", "").TrimEnd(), offline.Message);

        Environment.SetEnvironmentVariable("ANTHROPIC_BASE_URL", server.Url);
        Assert.Contains(CoreText.T("Ai_Test_User"), await AiAssistant.TestAsync("sk-test", "claude-test", default));
        Assert.Equal(CoreText.T("Ai_NoKey"), (await Assert.ThrowsAsync<InvalidOperationException>(() =>
            AiAssistant.TestAsync(" ", "claude-test", default))).Message);
    }

    [Fact]
    public void Prompt_library_lists_every_category_with_titled_prompts()
    {
        var categories = AiPromptLibrary.Categories;
        Assert.Equal(6, categories.Count);
        Assert.Equal(31, categories.Sum(c => c.Prompts.Count));
        Assert.All(categories, c => Assert.DoesNotContain("AiCat_", c.Name));
        Assert.All(categories.SelectMany(c => c.Prompts), p => Assert.False(p.Title.StartsWith("AiP_") || p.Prompt.StartsWith("AiP_")));
    }

    private sealed class SyncProgress(Action<string> report) : IProgress<string>
    {
        public void Report(string value) => report(value);
    }
}
