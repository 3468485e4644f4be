/*
 * Swaps one element for another inside a panel with a fade or horizontal slide animation, then
 * removes the outgoing element from the panel. CreateTransition stores the pair and builds a
 * storyboard, and Start queues it on the panel's dispatcher. The outgoing element is removed
 * either by OnCompleted when the storyboard finishes or by Stop. Slides animate the
 * TranslateTransform that CreateTransform puts at index 1 of the element's transform group, so
 * both elements must be prepared with CreateTransform first.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using static System.TimeSpan;
using ThreadingDispatcher = System.Windows.Threading.Dispatcher;
using static System.Windows.Threading.DispatcherPriority;

namespace Talnotro.Common {
  public class TransitionHelper {
    /// <summary>
    /// Property path to X of the second child of the TransformGroup built by CreateTransform. It
    /// resolves only when RenderTransform has exactly that shape.
    /// </summary>
    private const string TranslateTransformXProperty = "RenderTransform.Children[1].X";

    private Panel rootPanel;
    private FrameworkElement fromElement;
    private FrameworkElement toElement;
    private Storyboard storyboard;

    public TransitionHelper(Panel rootPanel) {
      this.rootPanel = rootPanel;
    }

    public void CreateTransition(
        FrameworkElement fromElement,
        FrameworkElement toElement,
        Transition transition) {
      // Ending the previous transition first removes its outgoing element, so that element cannot
      // stay in the panel once the fields point at the new pair.
      Stop();

      this.fromElement = fromElement;
      this.toElement = toElement;

      storyboard = new Storyboard();
      storyboard.Completed += OnCompleted;

      if (transition == Transition.Fade) {
        // Hidden before the storyboard starts, so the new element is not seen at full opacity
        // during the first half second.
        toElement.Opacity = 0;

        var fadeOutAnimation = new DoubleAnimation(1, 0, FromSeconds(0.5));
        Storyboard.SetTarget(fadeOutAnimation, fromElement);
        Storyboard.SetTargetProperty(
          fadeOutAnimation, new PropertyPath(UIElement.OpacityProperty));

        var fadeInAnimation = new DoubleAnimation(0, 1, FromSeconds(0.5));
        // Starts when the fade-out ends, so the whole transition takes one second.
        fadeInAnimation.BeginTime = FromSeconds(0.5);
        Storyboard.SetTarget(fadeInAnimation, toElement);
        Storyboard.SetTargetProperty(
          fadeInAnimation, new PropertyPath(UIElement.OpacityProperty));

        storyboard.Children.Add(fadeOutAnimation);
        storyboard.Children.Add(fadeInAnimation);
      } else if (transition == Transition.SlideFromRight ||
                 transition == Transition.SlideFromLeft) {
        // Direction sign. For SlideFromRight in an 800-pixel-wide panel, the new element moves
        // from X=800 to 0 while the old one moves from 0 to -800. SlideFromLeft uses the mirrored
        // values.
        var k = transition == Transition.SlideFromRight ? 1 : -1;
        var translateTransform = GetTranslateTransform(toElement);
        // Moved off-screen before Start runs, so the new element does not flash in its final
        // place.
        translateTransform.X = k * rootPanel.ActualWidth;

        var slideOutAnimation = new DoubleAnimation(
          0, -k * rootPanel.ActualWidth, FromSeconds(1.0));
        Storyboard.SetTarget(slideOutAnimation, fromElement);
        Storyboard.SetTargetProperty(
          slideOutAnimation, new PropertyPath(TranslateTransformXProperty));

        var slideInAnimation = new DoubleAnimation(
          k * rootPanel.ActualWidth, 0, FromSeconds(1.0));
        Storyboard.SetTarget(slideInAnimation, toElement);
        Storyboard.SetTargetProperty(
          slideInAnimation, new PropertyPath(TranslateTransformXProperty));

        storyboard.Children.Add(slideOutAnimation);
        storyboard.Children.Add(slideInAnimation);
      }
    }

    public void Start() {
      if (storyboard != null) {
        // Does nothing unless CreateTransition has built a storyboard. Begin is queued at Render
        // priority instead of being called directly.
        rootPanel.Dispatcher.BeginInvoke(new Action(storyboard.Begin), Render);
      }
    }

    public void Stop() {
      if (storyboard != null) {
        storyboard.Stop();
        storyboard = null;
      }

      if (fromElement != null) {
        rootPanel.Children.Remove(fromElement);
        fromElement = null;
      }
    }

    /// <summary>
    /// Centres the transform origin so the scale pivots about the middle. Keeps the scale at index
    /// 0 and the translate at index 1, the order that the getters and TranslateTransformXProperty
    /// depend on.
    /// </summary>
    public static void CreateTransform(FrameworkElement element) {
      element.RenderTransformOrigin = new Point(0.5, 0.5);
      element.RenderTransform = new TransformGroup() {
        Children = {
          new ScaleTransform(1, 1),
          new TranslateTransform(0, 0)
        }
      };
    }

    /// <summary>
    /// Cast fails unless CreateTransform has set up this element.
    /// </summary>
    public static ScaleTransform GetScaleTransform(FrameworkElement element) {
      var transformGroup = (TransformGroup)element.RenderTransform;
      return (ScaleTransform)transformGroup.Children[0];
    }

    public static TranslateTransform GetTranslateTransform(
        FrameworkElement element) {
      var transformGroup = (TransformGroup)element.RenderTransform;
      return (TranslateTransform)transformGroup.Children[1];
    }

    /// <summary>
    /// Runs when the storyboard finishes. Here the storyboard is dropped without calling Stop.
    /// </summary>
    private void OnCompleted(object sender, EventArgs e) {
      if (fromElement != null) {
        rootPanel.Children.Remove(fromElement);
        fromElement = null;
      }

      storyboard = null;
    }
  }
}
