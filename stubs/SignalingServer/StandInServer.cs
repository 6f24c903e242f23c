// Stand-in: hospedagem do substituto do servidor de sinalização do ÁgilDesk. Um único endereço
// http://127.0.0.1:<porta>/ atende o WebSocket da sinalização (qualquer caminho) e o da
// retransmissão (/relay), tudo em memória.
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace CyvaRex.SignalingServer;

public sealed class StandInServer : IAsyncDisposable
{
    private StandInServer(WebApplication app, Uri baseUrl)
    {
        App = app;
        BaseUrl = baseUrl;
    }

    public WebApplication App { get; }

    /// <summary>O endereço http a pôr em SignalingUrl (com a porta de fato, também quando pedida 0).</summary>
    public Uri BaseUrl { get; }

    public static async Task<StandInServer> StartAsync(int port)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var hub = new SignalingHub();
        app.UseWebSockets();
        app.Run(context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return Task.CompletedTask;
            }
            return context.Request.Path == "/relay" ? hub.RelayAsync(context) : hub.ConnectAsync(context);
        });
        await app.StartAsync().ConfigureAwait(false);
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new StandInServer(app, new Uri(address));
    }

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync().ConfigureAwait(false);
        await App.DisposeAsync().ConfigureAwait(false);
    }
}
