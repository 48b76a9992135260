using System;
using System.Collections.Generic;
using System.Windows;
using RDPConnManager.Data;
using RDPConnManager.Data.Api;
using RDPConnManager.Models;
using RDPConnManager.Wpf.Controls;

namespace RDPConnManager.Wpf.Views.Dashboard;

/// <summary>Сервисы, нужные вью дашборда от приложения: окно-владелец, хранилища, флаг админа,
/// список туннелей и навигация по модулям оболочки. Реализуется приложением — без привязки к типам MainWindow.</summary>
public interface IDashboardHost
{
    /// <summary>Главное окно-владелец.</summary>
    Window Owner { get; }
    /// <summary>Хранилище метаданных — узлы, заметки.</summary>
    ApiConnectionStore Api { get; }
    /// <summary>Хранилище подключений.</summary>
    IConnectionStore Store { get; }
    /// <summary>Пользователь-администратор.</summary>
    bool IsAdmin { get; }
    /// <summary>Логин текущего пользователя.</summary>
    string UserLogin { get; }
    /// <summary>Снимок активных туннелей.</summary>
    IReadOnlyList<TunnelStatus> Tunnels { get; }
    /// <summary>Снимок сессий других пользователей.</summary>
    IReadOnlyList<SessionInfo> OthersSessions { get; }

    /// <summary>Действия плитки стартовой страницы.</summary>
    IReadOnlyList<DashAction> Actions(StartPageData start);
    /// <summary>Имя узла из дерева по id.</summary>
    string NodeName(string nodeId);

    /// <summary>Видна ли карточка клиента текущему пользователю.</summary>
    bool CanSeeClient(string clientId);
    /// <summary>Открыть вкладку сообщений с диалогом userId.</summary>
    void OpenMessages(string? userId);
    /// <summary>Открыть панель VPN.</summary>
    void OpenVpnPanel();
    /// <summary>Открыть узел дерева.</summary>
    void OpenNode(string nodeId);
    /// <summary>Открыть карточку клиента.</summary>
    void OpenClientCard(string clientId);
    /// <summary>Показать карточки с истекающим сроком.</summary>
    void ShowExpiring();
    /// <summary>Показать отчёт о работе.</summary>
    void ShowWorkReport();
    /// <summary>Открыть отчёт по id.</summary>
    void OpenReport(string reportId);
    /// <summary>Показать монитор сессий.</summary>
    void ShowMonitor();
    /// <summary>Показать менеджер.</summary>
    void ShowManager();

    /// <summary>Раскладка плиток из локального файла профиля.</summary>
    DashboardLayout LoadLocalLayout();
    /// <summary>Сохранить раскладку плиток в локальный файл профиля.</summary>
    void SaveLocalLayout(DashboardLayout layout);
    /// <summary>Изменилось число непрочитанных сообщений.</summary>
    event Action<int>? MessagesChanged;
}
