using RDPConnManager.Data.Api;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Services.Sms;

/// <summary>The server calls the SMS windows make: inboxes and their messages, and for the admin page
/// the inbox setup with the users, groups and gateways it can name.</summary>
public interface ISmsApi
{
    List<SmsInbox> GetSmsInboxes();
    List<SmsMessage> GetSmsMessages(string inboxId, string? before = null, int limit = 100);
    SmsInbox SaveSmsInbox(SmsInbox inbox);
    void DeleteSmsInbox(string id);
    SmsWebhookInfo RegenerateSmsWebhook(string id);
    SmsInbox TestSmsInbox(string id);
    List<SmsModemInfo> GetSmsModems(string gatewayId);
    List<AppUser> GetUsers();
    List<AccessGroup> GetGroups();
    List<GatewayStatus> GetGateways();
}

/// <summary>Every call goes straight to the connection store.</summary>
public sealed class ApiSmsApi(ApiConnectionStore api) : ISmsApi
{
    public List<SmsInbox> GetSmsInboxes() => api.GetSmsInboxes();
    public List<SmsMessage> GetSmsMessages(string inboxId, string? before = null, int limit = 100) => api.GetSmsMessages(inboxId, before, limit);
    public SmsInbox SaveSmsInbox(SmsInbox inbox) => api.SaveSmsInbox(inbox);
    public void DeleteSmsInbox(string id) => api.DeleteSmsInbox(id);
    public SmsWebhookInfo RegenerateSmsWebhook(string id) => api.RegenerateSmsWebhook(id);
    public SmsInbox TestSmsInbox(string id) => api.TestSmsInbox(id);
    public List<SmsModemInfo> GetSmsModems(string gatewayId) => api.GetSmsModems(gatewayId);
    public List<AppUser> GetUsers() => api.GetUsers();
    public List<AccessGroup> GetGroups() => api.GetGroups();
    public List<GatewayStatus> GetGateways() => api.GetGateways();
}
