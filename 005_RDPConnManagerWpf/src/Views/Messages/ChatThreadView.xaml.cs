/*
 * Drives the typing indicator, which the constructor re-runs whenever the indicator's visibility
 * changes. The storyboard is built once on first use, stored in _typing and reused afterwards. It
 * stops whenever the indicator is hidden, motion is off or the view unloads.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using RDPConnManager.Wpf.Controls;
using RDPConnManager.Wpf.Services;
using RDPConnManager.Wpf.ViewModels.Messages;

namespace RDPConnManager.Wpf.Views.Messages;

public partial class ChatThreadView : UserControl
{
  // Typing indicator: entrance when it appears, then a looping three-dot wave while visible.
  private void UpdateTypingAnimation()
  {
    // The entrance plays on every change to visible, even when motion later stops the loop.
    if (Typing.IsVisible)
      Motion.PlayEntrance(Typing, 6);

    if (!Typing.IsVisible || !Motion.Enabled) { _typing?.Stop(this); return; }
    if (_typing is null)
    {
      // Each dot's keyframes finish 0.56s after its begin. The third dot begins at 0.36s and ends
      // at 0.92s, so all dots rest until the loop restarts at 1.2s.
      _typing = new Storyboard { RepeatBehavior = RepeatBehavior.Forever, Duration = TimeSpan.FromSeconds(1.2) };
      var dots = new[] { Dot1, Dot2, Dot3 };
      for (int i = 0; i < dots.Length; i++)
      {
        var begin = TimeSpan.FromSeconds(i * 0.18);       // staggered rising — the wave edge
        var lift = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
        lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        lift.KeyFrames.Add(new EasingDoubleKeyFrame(-3.5, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.28)),
          new SineEase { EasingMode = EasingMode.EaseOut }));
        lift.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.56)),
          new SineEase { EasingMode = EasingMode.EaseIn }));
        Storyboard.SetTarget(lift, dots[i]);
        // Animating this path needs each dot's RenderTransform to be a TranslateTransform.
        Storyboard.SetTargetProperty(lift, new PropertyPath("(UIElement.RenderTransform).(TranslateTransform.Y)"));

        var fade = new DoubleAnimationUsingKeyFrames { BeginTime = begin };   // brighter while in flux
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.28))));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0.4, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.56))));
        Storyboard.SetTarget(fade, dots[i]);
        Storyboard.SetTargetProperty(fade, new PropertyPath(OpacityProperty));

        _typing.Children.Add(lift);
        _typing.Children.Add(fade);
      }
    }
    // Begun as controllable so the Stop(this) calls above and on Unloaded can halt it.
    _typing.Begin(this, true);
  }
}
