namespace CyvaRex.Transport.Files;

/// <summary>Oferta de arquivo do outro lado, esperando quem recebe aceitar ou recusar.</summary>
public sealed class IncomingOffer
{
    private readonly FileTransferManager _manager;

    internal IncomingOffer(FileTransferManager manager, FileOfferMessage offer)
    {
        _manager = manager;
        Id = offer.TransferId;
        // O nome vem do outro computador e vai direto num caminho: só sai limpo.
        SuggestedName = FileNameSanitizer.Sanitize(offer.Name);
    }

    public Guid Id { get; }

    public string SuggestedName { get; }

    public Task AcceptAsync(string destinationPath) => _manager.AcceptAsync(this, destinationPath);

    public Task RejectAsync(string reason) => _manager.RejectAsync(Id, reason);
}
