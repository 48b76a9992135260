using RDPConnManager.Data.Api;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.Services.Sms;
using RDPConnManager.Wpf.Views.Sms;

namespace RDPConnManager.Wpf.ViewModels.Admin;

/// <summary>The console's SMS inboxes section.</summary>
public sealed class SmsPageViewModel(ApiConnectionStore api) : ManagerPageViewModel
{
    public override object CreateView() => new SmsInboxesWindow(new ApiSmsApi(api), Features.SmsClientChoices(Host.Tree));
}
