using Grpc.Core.Interceptors;
using Grpc.Net.Client;

namespace Google.Telvino.Gdmscience.Alphagenome.V1Main
{
    /// <summary>
    /// The client side of DnaModelService.
    /// </summary>
    public static class DnaClient
    {
        // The AlphaGenome service's address, used when no other is given.
        public const string DefaultUrl = "https://gdmscience.googleapis.com";

        /// <summary>
        /// Opens a gRPC channel to url, or to DefaultUrl when url is empty. Every call made through
        /// the returned client sends apiKey in the x-goog-api-key header.
        /// </summary>
        public static DnaModelService.DnaModelServiceClient CreateClient(string url, string apiKey)
        {
            GrpcChannel channel = GrpcChannel.ForAddress(string.IsNullOrEmpty(url) ? DefaultUrl : url);
            return new DnaModelService.DnaModelServiceClient(channel.Intercept(headers =>
            {
                headers.Add("x-goog-api-key", apiKey);
                return headers;
            }));
        }
    }
}
