using System.Windows;
using RDPConnManager.Wpf.ViewModels;

namespace RDPConnManager.Wpf.Services;

/// <summary>
/// Joins a view to its view model: DataContext, dialogs owned by the view's window, OnLoaded once,
/// CanClose before closing, OnClosed after, and CloseRequested answered with the dialog result or a close.
/// </summary>
public static class ViewBinding
{
    public static T Bind<T>(this FrameworkElement view, T model)
        where T : WindowViewModel
    {
        view.DataContext = model;
        model.Dialogs = new DialogService(() => view as Window ?? Window.GetWindow(view));

        var loaded = false;
        view.Loaded += (_, _) =>
        {
            // A page can be loaded again when it is re-attached to a tree.
            if (!loaded)
            {
                loaded = true;
                model.OnLoaded();
            }
        };

        if (view is Window window)
        {
            window.Closing += (_, e) =>
            {
                if (!e.Cancel && !model.CanClose())
                {
                    e.Cancel = true;
                }
            };
            window.Closed += (_, _) => model.OnClosed();
        }

        model.CloseRequested += result =>
        {
            var host = view as Window ?? Window.GetWindow(view);
            if (host is null)
            {
                return;
            }

            if (result.HasValue)
            {
                try
                {
                    // Setting DialogResult closes a window shown with ShowDialog and throws for one shown with Show.
                    host.DialogResult = result;
                    return;
                }
                catch (InvalidOperationException)
                {
                }
            }

            host.Close();
        };
        return model;
    }
}
