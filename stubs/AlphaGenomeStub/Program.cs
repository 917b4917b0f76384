// A stand-in for the AlphaGenome service, for runs and tests where the real one can't be reached:
// plain HTTP/2 gRPC, started with --urls http://127.0.0.1:5055. See DnaModelStub.cs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureEndpointDefaults(endpoint => endpoint.Protocols = HttpProtocols.Http2));
builder.Services.AddGrpc();
WebApplication app = builder.Build();
app.MapGrpcService<AlphaGenomeStub.DnaModelStub>();
app.Run();
