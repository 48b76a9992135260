namespace RDPConnManager.Wpf.Views;

/// <summary>Режим боковой панели: закреплена, скрыта до выезда по краю, скрыта полностью.</summary>
public enum SidebarMode { Pinned, AutoHide, Hidden }
