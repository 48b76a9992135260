namespace RDPConnManager.Wpf.Views.Admin;

using System;
using System.Windows;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels;

/// <summary>
/// Base for an admin view that works both ways: standalone in its own window,
/// or embedded in the main window's Admin screen. <see cref="Embed"/> moves
/// the window's content out into a plain FrameworkElement.
/// </summary>
public class AdminWindow : Window
{
    private FrameworkElement _root;

    /// <summary>True once Embed ran: the page lives inside the main window, not its own.</summary>
    public bool IsEmbedded { get; private set; }

    /// <summary>
    /// The window dialogs pop over: this window standalone, or the window the
    /// page is embedded in - which is why DialogService resolves its owner lazily.
    /// </summary>
    public Window DialogOwner => IsEmbedded && _root is not null
        ? Window.GetWindow(_root) ?? Application.Current.MainWindow
        : this;

    /// <summary>
    /// Turns this window into an embeddable element: the content moves out (the
    /// window's own Resources fold into it, so the page's resources still
    /// resolve) and <see cref="OnEmbedded"/> runs. Idempotent.
    /// </summary>
    public FrameworkElement Embed()
    {
        if (_root is not null)
        {
            return _root;
        }

        // Throws when the content is missing or not a FrameworkElement; _root stays null then, so
        // a later call tries again.
        _root = Content as FrameworkElement
            ?? throw new InvalidOperationException(
                L.T("admin.window.noContent"));
        // The content must be detached from the window before it can be parented in the host
        // screen.
        Content = null;
        if (Resources.Count > 0 || Resources.MergedDictionaries.Count > 0)
        {
            // Merged in rather than copied, so the window's resources still resolve from inside
            // the root once it leaves the window.
            _root.Resources.MergedDictionaries.Add(Resources);
        }

        IsEmbedded = true;
        _root.Margin = new Thickness(0); // the host screen's frame owns the padding
        // Runs after IsEmbedded is set, so overrides see the embedded state.
        OnEmbedded();
        return _root;
    }

    /// <summary>
    /// Hides the page's <c>WindowFooter</c> element, if it has one, once embedded.
    /// </summary>
    protected virtual void OnEmbedded()
    {
        // FindName still resolves through the window's name scope after the content has moved out.
        if (FindName("WindowFooter") is UIElement footer)
        {
            footer.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Binds a view model to the window's content: sets the DataContext and a
    /// dialog service, runs OnLoaded once, asks CanClose before closing, runs
    /// OnClosed, and on CloseRequested sets the dialog result or closes.
    /// Returns the model for the field.
    /// </summary>
    protected T BindModel<T>(T viewModel)
        where T : WindowViewModel
    {
        if (Content is not FrameworkElement content)
        {
            throw new InvalidOperationException(
                L.T("admin.window.noModelContent"));
        }

        content.DataContext = viewModel;
        viewModel.Dialogs = new DialogService(() => DialogOwner);

        var loaded = false;
        content.Loaded += (_, _) =>
        {
            if (!loaded) // embedding only attaches the tree, so this can fire twice
            {
                loaded = true;
                viewModel.OnLoaded();
            }
        };

        Closing += (_, e) =>
        {
            // Respects a cancel already set by another handler and only asks the view model
            // otherwise.
            if (!e.Cancel && !viewModel.CanClose())
            {
                e.Cancel = true;
            }
        };

        Closed += (_, _) => viewModel.OnClosed();

        viewModel.CloseRequested += result =>
        {
            // An embedded page is never a dialog, so any result is ignored and it goes straight to
            // Close.
            if (result.HasValue && !IsEmbedded)
            {
                try
                {
                    // Setting DialogResult closes a window shown with ShowDialog, and throws when
                    // it was shown with Show.
                    DialogResult = result;
                }
                catch (InvalidOperationException)
                {
                    Close(); // not shown as a dialog - a plain close
                }
            }
            else
            {
                Close();
            }
        };
        return viewModel;
    }

    /// <summary>Called when the host shows the page.</summary>
    public virtual void PageActivated()
    {
    }

    /// <summary>False while the page should not be left.</summary>
    public virtual bool CanLeave() => true;
}
