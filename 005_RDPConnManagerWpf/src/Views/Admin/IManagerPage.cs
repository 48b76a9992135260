namespace RDPConnManager.Wpf.Views.Admin;

/// <summary>Страница менеджера на вкладке панели администратора. PageActivated — страница
/// активирована и может загрузить данные; PageClosed — отпустить все ресурсы.</summary>
public interface IManagerPage
{
    /// <summary>
    /// Called on activation; loading belongs here rather than in the constructor.
    /// </summary>
    void PageActivated();
    /// <summary>
    /// After this the page must hold no resources.
    /// </summary>
    void PageClosed();
}

/// <summary>Семантический тон точки/плашки (переводит модель в кисти при рисовании).</summary>
public enum Tone { Normal, Muted, Error, Warning, Success, Accent, Info }
