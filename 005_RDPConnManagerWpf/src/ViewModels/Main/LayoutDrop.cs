namespace RDPConnManager.Wpf.ViewModels.Main;

/// <summary>Куда встанет перетаскиваемый узел относительно цели: перед ней, внутрь или после.</summary>
public enum LayoutDrop { None, Before, Into, After }
