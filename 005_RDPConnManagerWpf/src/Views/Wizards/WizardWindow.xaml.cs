using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Wizards;

namespace RDPConnManager.Wpf.Views.Wizards;

/// <summary>
/// Wizard shell — a small stepped window with a top progress bar,
/// the page slot, and a footer for back/next/cancel. It owns no logic
/// of its own: <see cref="WizardViewModel"/> picks which page template
/// to show and the window animates between them.
/// </summary>
public partial class WizardWindow : Window
{
    private readonly WizardViewModel _vm;

    public WizardWindow(WizardViewModel model)
    {
        InitializeComponent();
        // The returned view-model is kept for the page and progress lookups; the one passed in is
        // the object whose PropertyChanged is watched below.
        _vm = ViewBinding.Bind(this, model);

        model.PropertyChanged += Model_PropertyChanged;
        Loaded += (_, _) =>
        {
            ShowPage(animate: false);
            UpdateProgress(animate: false);
        };
        SizeChanged += (_, _) => UpdateProgress(animate: false);
        // Unhooks on close so the view-model, which may outlive the window, holds no reference
        // back to it.
        Closed += (_, _) => model.PropertyChanged -= Model_PropertyChanged;
    }

    /// <summary>The view-model the window was built from.</summary>
    public WizardViewModel Model => _vm;

    private void Model_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(WizardViewModel.PageTemplateKey):
                ShowPage(animate: true);
                break;
            case nameof(WizardViewModel.Progress):
                UpdateProgress(animate: true);
                break;
        }
    }

    /// <summary>
    /// Swaps the content-control's DataTemplate and resets the scroll
    /// position. When animated, the page slides in from a small
    /// horizontal offset while fading in.
    /// </summary>
    private void ShowPage(bool animate)
    {
        // Before Loaded the resources and layout are not ready; the Loaded handler makes the first
        // call instead.
        if (!IsLoaded) return;

        DataTemplate? template = TryFindResource("wizard." + _vm.PageTemplateKey) as DataTemplate;
        StepHost.ContentTemplate = template;
        Scroller.ScrollToTop();

        // Slide-in entrance: the target sits at offset 0 and the visual
        // starts at ±28 px (no offset on the finished page).
        if (animate && Motion.Enabled)
        {
            // Direction sets the side the page slides in from; for example, a direction of -1
            // gives -28 px. The finished page starts at 0 and only fades.
            double from = 28.0 * (_vm.IsFinished ? 0 : _vm.Direction);
            TranslateTransform t = new();
            Page.RenderTransform = t;
            t.BeginAnimation(
                TranslateTransform.XProperty,
                new DoubleAnimation(from, 0, Motion.Slow) { EasingFunction = Motion.Decelerate, FillBehavior = FillBehavior.Stop });
            Page.BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(0, 1, Motion.Slow) { EasingFunction = Motion.Decelerate, FillBehavior = FillBehavior.Stop });

            // The finished page also plays the entrance motion.
            if (_vm.IsFinished)
                Motion.PlayEntrance(Page, offset: 16.0);
        }

        // Hand the focus straight to the first interactive control in
        // the new page — otherwise to Next — so the user can drive the
        // wizard from the keyboard. Runs on a later dispatcher pass: the
        // template above has only just been applied.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new System.Action(() =>
        {
            if (!IsLoaded)
            {
                return;
            }
            // A text box in the new page that already holds the keyboard focus keeps it, so focus
            // never moves out from under a caret.
            if (Keyboard.FocusedElement is TextBox focusedBox
                && focusedBox.IsKeyboardFocusWithin
                && focusedBox.IsDescendantOf(StepHost))
            {
                return;
            }
            // MoveFocus returns false when the page has nothing focusable, which leaves Next as
            // the fallback.
            if (!StepHost.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)))
            {
                NextButton.Focus();
            }
        }));
    }

    private void UpdateProgress(bool animate)
    {
        // Progress is a fraction of the parent's width: at 0.5 in a 400 px track the fill is 200
        // px. Before layout ActualWidth is 0, and a negative product is clamped to 0.
        double totalW = ((FrameworkElement)ProgressFill.Parent).ActualWidth;
        double target = Math.Max(0.0, totalW * _vm.Progress);

        // Without IsLoaded there is no laid-out width to animate towards.
        if (animate && Motion.Enabled && IsLoaded)
        {
            ProgressFill.BeginAnimation(
                WidthProperty,
                new DoubleAnimation(target, Motion.Slow) { EasingFunction = Motion.Decelerate });
        }
        else
        {
            // Clearing the animation first is needed, since a running or held animation would
            // override the Width set locally on the next line.
            ProgressFill.BeginAnimation(WidthProperty, null);
            ProgressFill.Width = target;
        }
    }
}
