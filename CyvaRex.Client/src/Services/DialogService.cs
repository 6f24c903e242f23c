using System.Diagnostics;

namespace CyvaRex.Client.Services;

/// <summary>Diálogos e pastas do Windows, atrás de uma interface para os view models.</summary>
public interface IDialogService
{
    /// <summary>
    /// Pergunta onde salvar e grava o texto; devolve o caminho, ou null se o usuário cancelou.
    /// Falha de gravação sobe como IOException / UnauthorizedAccessException.
    /// </summary>
    string? SaveTextFile(string title, string fileName, string content);

    /// <summary>Abre a pasta no Explorer.</summary>
    void OpenFolder(string path);
}

public sealed class DialogService : IDialogService
{
    public string? SaveTextFile(string title, string fileName, string content)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title,
            FileName = fileName,
            DefaultExt = ".txt",
            Filter = "Texto (*.txt)|*.txt",
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        File.WriteAllText(dialog.FileName, content);
        return dialog.FileName;
    }

    public void OpenFolder(string path)
    {
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
    }
}
