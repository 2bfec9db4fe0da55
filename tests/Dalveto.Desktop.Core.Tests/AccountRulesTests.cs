/*
 * Pins down three rules of the core library. A login code is normalised to five Latin letters and
 * digits, or refused. A tenant's health becomes a text plus a healthy flag. LocalPipe.ReadLine
 * reads lines under a length cap and honours cancellation. Each test builds its own input and
 * calls static members, so no state is shared.
 */
using System.Text;

namespace Dalveto.Desktop.Core.Tests;

public class AccountRulesTests
{
    [Theory]
    [InlineData(" ab12c ", "AB12C")]
    [InlineData("XYZ90", "XYZ90")]
    public void LoginCredential_accepts_five_latin_letters_and_digits(string input, string normal)
    {
        // Surrounding spaces are trimmed and letters are upper-cased, so " ab12c " becomes
        // "AB12C".
        Assert.True(LoginCredential.TryNormalize(input, out var key));
        Assert.Equal(normal, key);
    }

    [Theory]
    [InlineData("ABCD")]
    [InlineData("ABCDEF")]
    [InlineData("AB-12")]
    [InlineData("АБВГД")]
    [InlineData("ab1 2c")]
    [InlineData(null)]
    public void LoginCredential_refuses_other_forms(string? input)
    {
        Assert.False(LoginCredential.TryNormalize(input, out var key));
        // A refused code leaves the out value as the empty string, not null, even when the input
        // itself is null.
        Assert.Equal("", key);
    }

    /// <summary>
    /// The defaults describe a usable tenant with an answering node and status "active". The 10 is
    /// the key quota that appears as "ключей 3 из 10".
    /// </summary>
    static TenantInfo Tenant(bool usable = true, bool node = true, DateTimeOffset? paid = null, string status = "active") =>
        new("Сервер", status, usable, paid, 10, new TenantNode(node));

    [Fact]
    public void TenantHealth_says_which_rule_failed()
    {
        var soon = DateTimeOffset.UtcNow.AddDays(5);
        // The second argument of Health is the number of keys in use.
        Assert.True(TenantFormat.Health(Tenant(paid: soon), 3).Healthy);
        Assert.Contains("ключей 3 из 10", TenantFormat.Health(Tenant(paid: soon), 3).Text);
        // An unusable tenant whose payment date has passed is reported as a payment problem.
        var expired = TenantFormat.Health(Tenant(usable: false, paid: DateTimeOffset.UtcNow.AddDays(-1)), 3);
        Assert.False(expired.Healthy);
        Assert.StartsWith("оплата закончилась", expired.Text);
        // An unusable tenant with no payment date falls back to showing its raw status string.
        var suspended = TenantFormat.Health(Tenant(usable: false, status: "suspended"), 3);
        Assert.Equal(("недоступен · suspended", false), suspended);
        // A silent node is reported even though the tenant itself is usable.
        Assert.Equal(("узел не отвечает", false), TenantFormat.Health(Tenant(node: false), 0));
    }

    [Fact]
    public async Task ReadLine_reads_lines_until_end_of_stream()
    {
        using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes("first\r\n\nlast")));
        // Both "\r\n" and "\n" end a line. The blank middle line comes back as "". The final line
        // is returned without a terminator. After that, null signals the end of the stream.
        Assert.Equal("first", await LocalPipe.ReadLine(reader, default));
        Assert.Equal("", await LocalPipe.ReadLine(reader, default));
        Assert.Equal("last", await LocalPipe.ReadLine(reader, default));
        Assert.Null(await LocalPipe.ReadLine(reader, default));
    }

    [Fact]
    public async Task ReadLine_refuses_an_over_long_line()
    {
        // The overflow is detected before any newline is seen, so one character past MaxLine is
        // enough to fail.
        using var reader = new StreamReader(new MemoryStream(Encoding.UTF8.GetBytes(new string('x', LocalPipe.MaxLine + 1) + "\n")));
        await Assert.ThrowsAsync<IOException>(() => LocalPipe.ReadLine(reader, default));
    }

    [Fact]
    public async Task ReadLine_honours_cancellation_on_a_silent_stream()
    {
        // Nothing ever writes into this pipe, so the read can only end through the 200 ms token.
        using var pipe = new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.In);
        using var reader = new StreamReader(pipe);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => LocalPipe.ReadLine(reader, cancel.Token));
    }
}
