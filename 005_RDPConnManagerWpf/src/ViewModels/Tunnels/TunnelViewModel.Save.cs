using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.ViewModels.Tunnels;

sealed partial class TunnelViewModel
{
    /// <summary>
    /// Sends the form to the server as this node's tunnel and shows the stored state again.
    /// False, with the reason in the bar, when a needed value is missing or the server refuses.
    /// Secrets left empty are sent as null, which keeps the stored ones.
    /// </summary>
    private bool Save()
    {
        if (_preset is not { } preset)
            return false;
        var name = Name.Trim();
        if (name.Length == 0)
            return Missing("name", L.T("tunnels.edit.nameMissing"));
        if (FieldVisible(preset, "server") && Server.Trim().Length == 0)
            return Missing("server", L.T("tunnels.edit.serverMissing"));
        if (!int.TryParse(Timeout.Trim(), out var seconds) || seconds is < 5 or > 300)
            return Missing("timeout", L.T("tunnels.edit.timeoutInvalid"));

        // A gateway tunnel runs on the chosen gateway; backups are the other ticked ones.
        var gateway = preset.Location == TunnelLocation.Gateway && _gateways.Count > 0
            ? _gateways[Math.Clamp(GatewayIndex, 0, _gateways.Count - 1)].Gateway.Id
            : null;
        var mode = (OtpMode)Math.Max(0, OtpModeIndex);
        var entry = mode == OtpMode.None ? null : SelectedOtpEntry;
        var tunnel = new TunnelDefinition
        {
            Id = _existing?.Id ?? Guid.NewGuid().ToString(),
            NodeId = _node.Id,
            NodeName = _node.Name,
            Name = name,
            Type = preset.Type,
            Preset = preset.Key,
            VpnProtocol = preset.Protocol,
            Location = preset.Location,
            GatewayId = gateway,
            BackupGatewayIds = gateway is null ? null
                : [.. BackupGateways.Where(o => o.IsChecked && o.Id != gateway).Select(o => o.Id)],
            RequiredEgressIp = Clean(RequiredEgress),
            Server = Clean(Server),
            Username = Clean(User),
            Extra = Clean(Extra),
            VpnEntry = Clean(Entry),
            Routes = Clean(Routes),
            Dns = Clean(Dns),
            IkeProposals = Clean(IkeProposals),
            EspProposals = Clean(EspProposals),
            StartCommand = Clean(StartCommand),
            StopCommand = Clean(StopCommand),
            ExePath = Clean(ExePath),
            ServerCertificate = Clean(ServerCert),
            // null keeps the stored CA, "" removes it.
            ServerCaCertificate = _serverCaData,
            MapAddresses = MapAddresses,
            RoutedMapping = MapAddresses && RoutedMapping,
            KeepAlive = KeepAliveEnabled && KeepAlive,
            ConnectTimeoutSeconds = seconds,
            OtpMode = mode,
            OtpDelivery = (OtpDelivery)Math.Max(0, OtpDeliveryIndex),
            OtpEntryId = entry?.Id,
            OtpSecret = mode != OtpMode.None && entry is null ? Clean(OtpSecret) : null,
            ControlUserIds = [.. ControlUsers.Where(o => o.IsChecked).Select(o => o.Id)],
            ControlGroupIds = [.. ControlGroups.Where(o => o.IsChecked).Select(o => o.Id)],
            Password = Password.Length > 0 ? Password : null,
            PreSharedKey = Psk.Length > 0 ? Psk : null,
            ConfigText = Clean(ConfigText),
            ClientCertificate = _certData,
            ClientCertificatePassword = _certData is not null && CertPassword.Length > 0 ? CertPassword : null,
        };
        try
        {
            _existing = _api.SaveTunnel(tunnel);
            ShowDelete = true;
            Fill(_existing);
            // The main window's tunnel list follows the saved state.
            _host.LoadTunnels();
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException
            or HttpRequestException or IOException)
        {
            Notify(InfoBarSeverity.Error, L.T("tunnels.edit.saveFailed"), ex.Message);
            return false;
        }
    }

    private bool Missing(string field, string message)
    {
        Notify(InfoBarSeverity.Warning, message);
        FocusFieldRequested?.Invoke(field);
        return false;
    }
}
