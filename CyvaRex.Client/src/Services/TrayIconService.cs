using System.Windows.Forms;

namespace CyvaRex.Client.Services;

/// <summary>
/// Ícone do ÁgilDesk ao lado do relógio: abrir, sair, avisos e um item por acesso em andamento
/// (abrir os arquivos ou encerrar o acesso mesmo com as janelas fechadas).
/// </summary>
public sealed class TrayIconService : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu = new();
    private int _sessions;
    private bool _disposed;

    public TrayIconService()
    {
        _menu.Items.Add("Abrir o ÁgilDesk", null, (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty));
        _menu.Items.Add(new ToolStripSeparator());
        _menu.Items.Add("Sair", null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        // Sem ícone próprio no projeto: o ícone padrão de aplicativo ocupa o lugar.
        _icon = new NotifyIcon
        {
            Text = "ÁgilDesk",
            Icon = System.Drawing.SystemIcons.Application,
            ContextMenuStrip = _menu,
        };
        _icon.DoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? OpenRequested;
    public event EventHandler? ExitRequested;

    /// <summary>Há acesso em andamento: sair pede confirmação.</summary>
    public bool HasActiveSessions => _sessions > 0;

    public void Show() => _icon.Visible = true;

    public void Notify(string title, string text) => _icon.ShowBalloonTip(5000, title, text, ToolTipIcon.Info);

    /// <summary>Item de menu do acesso; descartar o retorno remove o item.</summary>
    public IDisposable AddSession(string display, Action openFiles, Action end)
    {
        var entry = new ToolStripMenuItem(display);
        entry.DropDownItems.Add("Arquivos…", null, (_, _) => openFiles());
        entry.DropDownItems.Add("Encerrar acesso", null, (_, _) => end());
        _menu.Items.Insert(0, entry);
        _sessions++;
        return new Entry(() =>
        {
            _menu.Items.Remove(entry);
            entry.Dispose();
            _sessions--;
        });
    }

    /// <summary>Chamado pelo App e de novo pelo host: só a primeira chamada faz efeito.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
    }

    private sealed class Entry(Action remove) : IDisposable
    {
        private Action? _remove = remove;

        public void Dispose() => Interlocked.Exchange(ref _remove, null)?.Invoke();
    }
}
