namespace CyvaRex.Client.ViewModels;

/// <summary>Item renderizado na listagem: rótulo amigável em português + dados crus.</summary>
public sealed record AuditEntryItem(string When, string Title, string Remote, string Details);
