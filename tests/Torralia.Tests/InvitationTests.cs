/*
 * Table tests for ServerEndpoint.TryNormalize and Invitation.TryParse. Each row either gives the
 * value expected back or marks the input as refused.
 */
using Xunit;

namespace Torralia.Tests
{
    public class InvitationTests
    {
        [Theory]
        [InlineData("https://torralia.com", "https://torralia.com")]
        [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080")]
        [InlineData("http://torralia.com", null)]
        [InlineData("https://torralia.com/api", null)]
        [InlineData("https://torralia.com/?x=1", null)]
        [InlineData("https://user@torralia.com", null)]
        public void ServerEndpointAcceptsHttpsOrLoopbackHttp(string value, string expected)
        {
            // The returned bool must match whether an endpoint is expected, and a refused input
            // must leave endpoint null.
            Assert.Equal(expected != null, ServerEndpoint.TryNormalize(value, out var endpoint));
            Assert.Equal(expected, endpoint);
        }

        [Theory]
        [InlineData(" abc123 ", "https://torralia.com", "ABC123")]
        [InlineData("https://play.torralia.com/invite/abc123", "https://play.torralia.com", "ABC123")]
        [InlineData("torralia://join?server=http%3A%2F%2F127.0.0.1%3A5080&code=ABC123", "http://127.0.0.1:5080", "ABC123")]
        public void InvitationNamesServerAndCode(string link, string server, string code)
        {
            Assert.True(Invitation.TryParse(link, "https://torralia.com", out var parsedServer, out var parsedCode));
            Assert.Equal(server, parsedServer);
            Assert.Equal(code, parsedCode);
        }

        /// <summary>
        /// Refused cases: a five-character code, a non-hex letter, plain http to a public host, an
        /// extra query, a wrong path, a fragment, a repeated code, a missing server, and an http
        /// server inside the join link.
        /// </summary>
        [Theory]
        [InlineData("ABC12")]
        [InlineData("ABC12G")]
        [InlineData("http://torralia.com/invite/ABC123")]
        [InlineData("https://torralia.com/invite/ABC123?code=FFFFFF")]
        [InlineData("https://torralia.com/join/ABC123")]
        [InlineData("https://torralia.com/invite/ABC123#x")]
        [InlineData("torralia://join?code=ABC123&code=FFFFFF&server=https%3A%2F%2Ftorralia.com")]
        [InlineData("torralia://join?code=ABC123")]
        [InlineData("torralia://join?code=ABC123&server=http%3A%2F%2Ftorralia.com")]
        public void MalformedInvitationIsRefused(string link)
        {
            Assert.False(Invitation.TryParse(link, "https://torralia.com", out _, out _));
        }
    }
}
