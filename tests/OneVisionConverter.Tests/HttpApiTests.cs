using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OnevisionConverter.Services;
using OnevisionConverter.Services.Models;
using OneVisionConverter.VisionBuilder;
using Xunit;

namespace OneVisionConverter.Tests
{
    public class HttpApiTests
    {
        /// <summary>
        /// Answers the first request with 429 and Retry-After: 0, the next ones with 200.
        /// </summary>
        private class ThrottlingHandler : HttpMessageHandler
        {
            public List<string> Bodies { get; } = new List<string>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                Bodies.Add(await request.Content.ReadAsStringAsync(cancellationToken));
                var response = new HttpResponseMessage(Bodies.Count == 1 ? (HttpStatusCode)429 : HttpStatusCode.OK);
                if (Bodies.Count == 1)
                    response.Headers.Add("Retry-After", "0");
                return response;
            }
        }

        [Fact]
        public async Task TooManyRequests_WithRetryAfter_IsSentAgainWithTheSameBody()
        {
            var handler = new ThrottlingHandler();
            using var client = new HttpClient(handler);

            var response = await new VisionBuilderHttpApi().PostAsync(client, "http://localhost/production/api/projects",
                new StringContent("{\"name\":\"p\"}", Encoding.UTF8, "application/json"), CancellationToken.None);

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal(new[] { "{\"name\":\"p\"}", "{\"name\":\"p\"}" }, handler.Bodies);
        }

        [Fact]
        public async Task Retry_WithNothingStarted_FailsWithItsMessage()
        {
            var result = await new OnevisionConverterService().Retry();

            Assert.Equal(Status.Failed, result.Status);
            Assert.Equal("No active conversion to retry.", result.ErrorMessage);
        }
    }
}
