using System;
using RDPConnManager.Models;

namespace RDPConnManager.Wpf.Views.Reports;

/// <summary>Возможность приложения подключить секреты узла для отчёта, не открывая страницу узла.</summary>
public interface IConnectSecretsHost
{
    /// <summary>Загружает контекст секретов <paramref name="node"/> и возвращает объект,
    /// чья <see cref="IDisposable.Dispose"/> очищает этот контекст.</summary>
    IDisposable ConnectSecrets(ConnectionNode node);
}
