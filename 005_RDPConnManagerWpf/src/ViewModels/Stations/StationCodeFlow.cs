using System.Threading.Tasks;
using RDPConnManager.Data.Api;
using RDPConnManager.Link.Stations;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Services;

namespace RDPConnManager.Wpf.ViewModels.Stations;

/// <summary>
/// Claims a station by its short code. The dialog asks first so the response carries the
/// speaker's intent (ADR-0067).
/// </summary>
public static class StationCodeFlow
{
    public static async Task<StationInfo?> ClaimAsync(
        IDialogService dialogs, ApiConnectionStore api, ConnectionNode client)
    {
        // The new-connection chooser, opened on its "claim by code" row for this one client.
        var dlg = new NewConnectionKindViewModel([client], client) { IsStationClaim = true };

        // Cancel or close gives null, which callers treat as nothing claimed.
        if (dialogs.ShowDialog(new RDPConnManager.Wpf.Views.Stations.NewConnectionKindWindow(dlg)) != true) return null;

        var code = dlg.Code;

        // An invalid code also ends the flow with null rather than calling the API.
        if (StationShortCode.Normalize(code) is null) return null;

        // Consent unless unattended: the speaker is not asking to be watched (ADR-0063).
        var mode = dlg.Unattended ? StationAccessMode.Unattended : StationAccessMode.Consent;

        // The API call runs on a worker thread to keep the UI responsive; the normalized form is
        // sent, never the raw text.
        return await Task.Run(() => api.ClaimStation(client.Id, StationShortCode.Normalize(code), null, mode));
    }
}
