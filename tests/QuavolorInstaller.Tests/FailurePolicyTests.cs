/*
 * Pins which failures FailurePolicy.Retryable treats as worth another attempt, both for Failure
 * codes and for raw exceptions.
 */
using System;
using System.Net.Http;
using System.Security.Authentication;
using System.Threading.Tasks;
using Xunit;

public class FailurePolicyTests
{
    /// <summary>
    /// Connection, stall and truncation codes and HTTP 408, 429 and 503 are retried; HTTP 404 is
    /// not.
    /// </summary>
    [Theory]
    [InlineData("DOWNLOAD_CONNECTION", true)]
    [InlineData("DOWNLOAD_STALLED", true)]
    [InlineData("DOWNLOAD_TRUNCATED", true)]
    [InlineData("DOWNLOAD_HTTP_408", true)]
    [InlineData("DOWNLOAD_HTTP_429", true)]
    [InlineData("DOWNLOAD_HTTP_503", true)]
    [InlineData("DOWNLOAD_HTTP_404", false)]
    public void RetriesOnlyTransientDownloadFailures(string code, bool retried)
    {
        Assert.Equal(retried, FailurePolicy.Retryable(new Failure(code)));
    }

    [Fact]
    public void RetriesNetworkErrorsButNotRefusedTls()
    {
        Assert.True(FailurePolicy.Retryable(new HttpRequestException("reset")));
        // An HttpRequestException whose inner exception is an AuthenticationException is not
        // retried, unlike a plain one.
        Assert.False(FailurePolicy.Retryable(new HttpRequestException("tls", new AuthenticationException("untrusted"))));
        Assert.True(FailurePolicy.Retryable(new TaskCanceledException()));
        Assert.False(FailurePolicy.Retryable(new InvalidOperationException()));
    }
}
