using CommunityToolkit.Mvvm.ComponentModel;
using CyvaRex.Client.Services;

namespace CyvaRex.Client.ViewModels;

/// <summary>Uma entrada do menu lateral: o título e a página que ela abre.</summary>
public sealed record PageItem(string Title, object ViewModel);

/// <summary>Janela principal: as páginas do menu e a que está aberta.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    public MainViewModel(
        HomeViewModel home,
        ContaViewModel conta,
        HistoryViewModel history,
        SettingsViewModel settings,
        DiagnosticsViewModel diagnostics,
        AboutViewModel about)
    {
        Pages =
        [
            new("Início", home),
            new("Sua conta", conta),
            new("Histórico", history),
            new("Configurações", settings),
            new("Diagnóstico", diagnostics),
            new("Sobre", about),
        ];
        _currentPage = home;
    }

    public IReadOnlyList<PageItem> Pages { get; }

    [ObservableProperty]
    private object _currentPage;

    /// <summary>A página que sai e a que entra ficam sabendo (Diagnóstico, Configurações, Histórico).</summary>
    partial void OnCurrentPageChanged(object? oldValue, object newValue)
    {
        (oldValue as INavigationAware)?.OnNavigatedFrom();
        (newValue as INavigationAware)?.OnNavigatedTo();
    }
}
