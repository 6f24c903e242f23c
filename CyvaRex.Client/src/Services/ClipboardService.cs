using System.Runtime.InteropServices;

namespace CyvaRex.Client.Services;

/// <summary>Área de transferência do Windows, atrás de uma interface para os view models.</summary>
public interface IClipboardService
{
    /// <summary>False se outro programa está segurando a área de transferência.</summary>
    bool TrySetText(string text);
}

public sealed class ClipboardService : IClipboardService
{
    public bool TrySetText(string text)
    {
        try
        {
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch (ExternalException)
        {
            return false;
        }
    }
}
