using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.ViewModels.Dashboard;

/// <summary>The latest conversations, unread ones first, with the unread total as the badge.</summary>
public sealed class MessagesTileViewModel : DashTileViewModel
{
    private List<Conversation>? _conversations;

    public MessagesTileViewModel(DashboardViewModel board, DashboardTile model) : base(board, model) { }

    public override TimeSpan? RefreshEvery => TimeSpan.FromMinutes(2);
    public override bool HasData => _conversations is not null;
    public override Action? HeaderClick => () => Host.OpenMessages(null);
    public override string? Badge => Unread > 0 ? Unread.ToString() : null;
    public override System.Windows.Media.Color? BadgeColor => Views.Dashboard.DashColors.Err;

    /// <summary>Unread messages over all conversations.</summary>
    public int Unread => _conversations?.Sum(c => c.Unread) ?? 0;

    /// <summary>Unread conversations first, then the most recent; <c>null</c> while loading.</summary>
    public IReadOnlyList<Conversation>? Conversations => _conversations;

    /// <summary>Orders conversations for the tile: unread first, then by the last message, newest first.</summary>
    public static List<Conversation> Order(IEnumerable<Conversation> list) =>
        list.OrderByDescending(c => c.Unread > 0).ThenByDescending(c => c.LastAt, StringComparer.Ordinal).ToList();

    public void Open(Conversation c) => Host.OpenMessages(c.UserId);

    protected override Task LoadRemoteAsync()
    {
        if (Host.Api is not { } api) return Task.CompletedTask;
        return LoadAsync(() => Order(api.GetConversations()), list => _conversations = list);
    }
}
