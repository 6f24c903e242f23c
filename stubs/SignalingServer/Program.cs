// Stand-in: o servidor de sinalização do ÁgilDesk (com retransmissão e contas de técnico) não
// está disponível; este substituto pequeno, em memória, faz o que os clientes esperam dele.
// Uso: dotnet run --project stubs/SignalingServer -- <porta>   (escuta só em 127.0.0.1)
using System.Globalization;
using CyvaRex.SignalingServer;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5080;
await using var server = await StandInServer.StartAsync(port);
Console.WriteLine($"Servidor de sinalização (stand-in) em {server.BaseUrl}");
await server.App.WaitForShutdownAsync();
