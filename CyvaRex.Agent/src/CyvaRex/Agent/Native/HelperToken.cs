namespace CyvaRex.Agent.Native;

/// <summary>Com que token um processo é aberto na sessão do usuário.</summary>
public enum HelperToken
{
    /// <summary>O token do usuário conectado: nada acima do que ele mesmo pode.</summary>
    User,

    /// <summary>O token do serviço (SYSTEM) levado à sessão: alcança UAC e tela de bloqueio.</summary>
    System
}
