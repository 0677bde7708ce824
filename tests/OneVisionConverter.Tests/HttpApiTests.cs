/*
 * Tests VisionBuilderHttpApi.PostAsync against a handler that throttles the first request. The
 * retry must send the same content type and body for string, byte-array and forward-only stream
 * content. The file also tests that OnevisionConverterService.Retry fails with a message when no
 * conversion has started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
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
            /// <summary>
            /// Holds one entry per request received, and its count also decides the status of each
            /// reply.
            /// </summary>
            public List<string> Bodies { get; } = new List<string>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Reading the content uses up a forward-only stream, so a second identical entry
                // shows the body was not re-read from a spent stream.
                Bodies.Add(request.Content.Headers.ContentType + " " + await request.Content.ReadAsStringAsync(cancellationToken));
                // Only the first request gets 429.
                var response = new HttpResponseMessage(Bodies.Count == 1 ? (HttpStatusCode)429 : HttpStatusCode.OK);
                if (Bodies.Count == 1)
                    response.Headers.Add("Retry-After", "0");
                return response;
            }
        }

        /// <summary>
        /// A stream that can be read only once, as from a network or a pipe.
        /// </summary>
        private class ForwardOnlyStream : MemoryStream
        {
            public ForwardOnlyStream(byte[] bytes) : base(bytes) { }
            public override bool CanSeek => false;
            /// <summary>
            /// Both seeking and setting Position fail, so the body cannot be rewound for the retry.
            /// </summary>
            public override long Position { get => base.Position; set => throw new NotSupportedException(); }
        }

        [Fact]
        public async Task TooManyRequests_WithRetryAfter_IsSentAgainWithTheSameBodyAndType()
        {
            byte[] png = { 137, 80, 78, 71 };
            var forwardOnly = new StreamContent(new ForwardOnlyStream(png));
            var bytes = new ByteArrayContent(png);
            // Both binary payloads share one image/png type. The JSON payload's expected text
            // includes the charset that StringContent adds.
            forwardOnly.Headers.ContentType = bytes.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            var payloads = new (HttpContent Content, string Sent)[]
            {
                (new StringContent("{\"name\":\"p\"}", Encoding.UTF8, "application/json"), "application/json; charset=utf-8 {\"name\":\"p\"}"),
                (forwardOnly, "image/png \uFFFDPNG"),
                (bytes, "image/png \uFFFDPNG"),
            };

            foreach (var payload in payloads)
            {
                // A new handler for each payload restarts the request count, so each payload is
                // throttled once.
                var handler = new ThrottlingHandler();
                using var client = new HttpClient(handler);

                var response = await new VisionBuilderHttpApi().PostAsync(client, "http://localhost/production/api/projects", payload.Content, CancellationToken.None);

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // Exactly two identical entries: the throttled request and its retry.
                Assert.Equal(new[] { payload.Sent, payload.Sent }, handler.Bodies);
            }
        }

        [Fact]
        public async Task Retry_WithNothingStarted_FailsWithItsMessage()
        {
            // A new service has no conversion in progress.
            var result = await new OnevisionConverterService().Retry();

            Assert.Equal(Status.Failed, result.Status);
            Assert.Equal("No active conversion to retry.", result.ErrorMessage);
        }
    }
}
