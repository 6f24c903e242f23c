namespace CyvaRex.Client.Services;

/// <summary>Página avisada pelo MainViewModel quando entra e quando sai de cena.</summary>
public interface INavigationAware
{
    void OnNavigatedTo();

    void OnNavigatedFrom();
}
