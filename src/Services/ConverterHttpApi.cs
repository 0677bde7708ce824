/*
 * Binds the VisionBuilder HTTP API base to the server instance supplied when it is constructed.
 */
using System.Net.Http;
using System.Web;
using OneVisionConverter.VisionBuilder;
using OneVisionConverter.VisionBuilder.Types;

namespace OneVisionConverter.Services
{
    internal class ConverterHttpApi : VisionBuilderHttpApi
    {
        public ConverterHttpApi(Server server)
        {
            Server = server;
        }
    }
}
