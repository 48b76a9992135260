using System.Windows.Input;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>
/// Диалог выдачи gateway-агента: код + имя. «Выдать» закрывает окно с DialogResult=true —
/// код/имя снимает вызывающий, сам вызов PairGateway делает страница GatewaysViewModel.
/// </summary>
public sealed class GatewayPairViewModel : WindowViewModel
{
    private string _code = "";
    private string _gatewayName = "";

    public GatewayPairViewModel()
    {
        // Enabled only once Code has non-whitespace text; RequestClose(true) is what makes the
        // caller's ShowDialog return true and proceed to pairing.
        PairCommand = new RelayCommand(() => RequestClose(true), () => !string.IsNullOrWhiteSpace(Code));
    }

    public string Code
    {
        get => _code;
        set => Set(ref _code, value);
    }

    public string GatewayName
    {
        get => _gatewayName;
        set => Set(ref _gatewayName, value);
    }

    public ICommand PairCommand { get; }
}
