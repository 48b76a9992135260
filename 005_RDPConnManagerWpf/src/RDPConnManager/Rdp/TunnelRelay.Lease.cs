using RDPConnManager.Models;

namespace RDPConnManager.Rdp;

internal sealed partial class TunnelRelay
{
    /// <summary>
    /// Opens the node's tunnel again and takes the new lease. When the tunnel asks for a one-time
    /// code, <see cref="OtpProvider"/> supplies it (three tries at most); no code, or no provider,
    /// passes the server's refusal on.
    /// </summary>
    private async Task RenewLeaseAsync()
    {
        string? otp = null;
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var lease = await Task.Run(() => _api.OpenTunnel(_nodeId, otp, _channelPort), _stop.Token);
                _leaseId = lease.LeaseId;
                return;
            }
            catch (Exception ex) when (attempt < 3 && OtpProvider is { } ask
                && (TunnelOtpMessages.IsRequired(ex.Message) || TunnelOtpMessages.IsRejected(ex.Message)))
            {
                // The rejected code goes back to the prompt so it can say the last one failed.
                otp = await ask(ex.Message, TunnelOtpMessages.IsRejected(ex.Message) ? otp ?? "" : "");
                if (string.IsNullOrWhiteSpace(otp))
                    throw;
            }
        }
    }
}
