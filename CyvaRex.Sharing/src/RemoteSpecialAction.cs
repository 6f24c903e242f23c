namespace CyvaRex.Sharing;

/// <summary>
/// Ação do sistema que o viewer pede ao host executar (não se envia como teclas).
/// Viaja como int32 na mensagem SpecialCommand.
/// </summary>
public enum RemoteSpecialAction
{
    LockWorkstation = 1,
}
