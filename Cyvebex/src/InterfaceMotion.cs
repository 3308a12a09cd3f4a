/*
 * Plays short eased animations on per-element transforms for buttons, icons, category cards and
 * page entry, and cancels them whenever motion is not allowed. Each element gets a State with
 * scale, rotate and translate transforms, installed once by Prepare. Input handlers call Pose,
 * which calls Tween once per property. Tween records every running animation as a Track in the
 * shared active list, so Stop and StopAll can cancel it and reset the values. Attach must be given
 * the window so hiding, minimizing or turning off the system setting triggers StopAll. Dispose
 * stops everything and unhooks those window and system handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Cyvebex
{
    public sealed class InterfaceMotion : IDisposable
    {
        /// <summary>
        /// Holds each element's State so that a second Prepare on the same element reuses it
        /// instead of installing another transform group.
        /// </summary>
        static readonly DependencyProperty StateProperty =
            DependencyProperty.RegisterAttached(
                "MotionState",
                typeof(State),
                typeof(InterfaceMotion));
        readonly Func<bool> enabled;
        /// <summary>
        /// Weak references let StopAll reach every prepared element without keeping it alive;
        /// entries whose State was collected are removed during StopAll.
        /// </summary>
        readonly List<WeakReference> states =
            new List<WeakReference>();
        /// <summary>
        /// Holds one Track per running animation, and at most one per target and property pair,
        /// because Tween removes the earlier one first.
        /// </summary>
        readonly List<Track> active =
            new List<Track>();
        Window window;
        bool disposed;

        public int ActiveClockCount { get { return active.Count; } }

        sealed class State
        {
            public FrameworkElement Element;
            /// <summary>
            /// Set while the pointer is over a category card, so that leaving the image itself does
            /// not drop the pose the card is holding.
            /// </summary>
            public bool CategoryHovered;
            public readonly ScaleTransform Scale =
                new ScaleTransform(1, 1);
            public readonly RotateTransform Turn =
                new RotateTransform();
            public readonly TranslateTransform Offset =
                new TranslateTransform();
        }

        sealed class Track
        {
            public State State;
            public Animatable Target;
            public DependencyProperty Property;
        }

        public InterfaceMotion(Func<bool> enabled)
        { this.enabled = enabled; }

        public void Attach(Window owner)
        {
            window = owner;
            owner.IsVisibleChanged += VisibilityChanged;
            owner.StateChanged += WindowStateChanged;
            SystemParameters.StaticPropertyChanged +=
                SystemSettingChanged;
        }

        void VisibilityChanged(object sender,
            DependencyPropertyChangedEventArgs e)
        {
            if (!window.IsVisible) StopAll();
        }

        void WindowStateChanged(object sender, EventArgs e)
        {
            if (window.WindowState == WindowState.Minimized)
                StopAll();
        }

        /// <summary>
        /// Queues the check on the window's dispatcher and rechecks disposed there, because Dispose
        /// may run before the queued action does.
        /// </summary>
        void SystemSettingChanged(object sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "ClientAreaAnimation" &&
                window != null && !disposed)
                window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!disposed && !SystemParameters.ClientAreaAnimation)
                        StopAll();
                }));
        }

        /// <summary>
        /// Calls the enabled delegate on every check, so switching the feature off takes effect on
        /// the next event without re-registering anything.
        /// </summary>
        bool Allowed(FrameworkElement element)
        {
            if (disposed || !enabled() ||
                !SystemParameters.ClientAreaAnimation ||
                !element.IsVisible)
                return false;
            Window owner = Window.GetWindow(element);
            return owner != null && owner.IsVisible &&
                owner.WindowState != WindowState.Minimized;
        }

        /// <summary>
        /// Replaces any RenderTransform the element already had. The centre origin makes scale and
        /// rotation pivot on the middle, and Unloaded resets the element to neutral.
        /// </summary>
        State Prepare(FrameworkElement element)
        {
            State state = element.GetValue(StateProperty) as State;
            if (state != null) return state;
            state = new State { Element = element };
            TransformGroup group = new TransformGroup();
            group.Children.Add(state.Scale);
            group.Children.Add(state.Turn);
            group.Children.Add(state.Offset);
            element.RenderTransformOrigin = new Point(.5, .5);
            element.RenderTransform = group;
            element.SetValue(StateProperty, state);
            states.Add(new WeakReference(state));
            element.Unloaded += delegate { Stop(state); };
            return state;
        }

        /// <summary>
        /// Sets the base value to the target before starting the clock, so the property keeps the
        /// target when FillBehavior.Stop releases the animation. While a delay runs the base value
        /// is the start instead, because the clock shows nothing before it begins; Completed then
        /// writes the target. The Completed handler acts only if its own Track is still listed, so
        /// a replaced or stopped animation finishing late changes nothing.
        /// </summary>
        void Tween(State state, Animatable target,
            DependencyProperty property, double from, double to,
            int ms, int delay = 0)
        {
            if (!Allowed(state.Element)) return;
            Track previous = active.FirstOrDefault(delegate(Track t)
            { return t.Target == target && t.Property == property; });
            // The caller has already read the animated value as from, so an interrupted hover that
            // reached 1.006 reverses from 1.006 rather than jumping.
            if (previous != null)
            { target.BeginAnimation(property, null); active.Remove(previous); }
            target.SetValue(property, delay > 0 ? from : to);
            Track track = new Track
            { State = state, Target = target, Property = property };
            active.Add(track);
            DoubleAnimation animation = new DoubleAnimation(
                from, to, TimeSpan.FromMilliseconds(ms))
            {
                BeginTime = TimeSpan.FromMilliseconds(delay),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
            // Asks for at most 30 frames per second for these small motions.
            Timeline.SetDesiredFrameRate(animation, 30);
            animation.Completed += delegate
            {
                if (active.Remove(track))
                {
                    target.SetValue(property, to);
                    target.BeginAnimation(property, null);
                }
            };
            target.BeginAnimation(property, animation,
                HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Checks Allowed once up front, so that when motion is blocked none of the four properties
        /// starts; each Tween still checks again.
        /// </summary>
        void Pose(State state, double scale, double y,
            double angle, int duration)
        {
            if (!Allowed(state.Element)) return;
            Tween(state, state.Scale, ScaleTransform.ScaleXProperty,
                state.Scale.ScaleX, scale, duration);
            Tween(state, state.Scale, ScaleTransform.ScaleYProperty,
                state.Scale.ScaleY, scale, duration);
            Tween(state, state.Offset, TranslateTransform.YProperty,
                state.Offset.Y, y, duration);
            Tween(state, state.Turn, RotateTransform.AngleProperty,
                state.Turn.Angle, angle, duration);
        }

        /// <summary>
        /// Copies the matches with ToArray, because the loop removes items from active. The reset
        /// values are written only after the animations are cleared, so they are not hidden behind
        /// a running clock.
        /// </summary>
        void Stop(State state)
        {
            foreach (Track track in active.Where(delegate(Track t)
            { return t.State == state; }).ToArray())
            {
                track.Target.BeginAnimation(track.Property, null);
                active.Remove(track);
            }
            state.Scale.ScaleX = state.Scale.ScaleY = 1;
            state.Turn.Angle = state.Offset.X = state.Offset.Y = 0;
            state.CategoryHovered = false;
        }

        public void StopAll()
        {
            foreach (WeakReference item in states.ToArray())
            {
                State state = item.Target as State;
                if (state == null) states.Remove(item);
                else Stop(state);
            }
        }

        /// <summary>
        /// Hover scales to 1.012 and lifts by 1 pixel over 150 ms. A mouse or Space/Return press
        /// shrinks to 0.982 and drops by 0.5 pixel over 85 ms. Release and lost capture return to
        /// the hover pose while the pointer is over the button and otherwise, like lost focus,
        /// settle back to neutral.
        /// </summary>
        public void Button(Button button)
        {
            State state = Prepare(button);
            button.MouseEnter += delegate
            {
                if (button.IsEnabled)
                    Pose(state, 1.012, -1, 0, 150);
            };
            button.MouseLeave += delegate
            { Pose(state, 1, 0, 0, 180); };
            button.PreviewMouseLeftButtonDown += delegate
            {
                if (button.IsEnabled)
                    Pose(state, .982, .5, 0, 85);
            };
            button.PreviewMouseLeftButtonUp += delegate
            {
                /* Preserve the hover pose while the pointer is still over the
                   button; otherwise restore neutral. */
                Pose(state, button.IsMouseOver ? 1.012 : 1,
                    button.IsMouseOver ? -1 : 0, 0, 180);
            };
            // Button releases capture after the release handler has run, so this keeps the same
            // choice between the hover pose and neutral.
            button.LostMouseCapture += delegate
            {
                Pose(state, button.IsMouseOver ? 1.012 : 1,
                    button.IsMouseOver ? -1 : 0, 0, 150);
            };
            button.PreviewKeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Space || e.Key == Key.Return)
                    Pose(state, .982, .5, 0, 85);
            };
            button.PreviewKeyUp += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Space || e.Key == Key.Return)
                    Pose(state, 1, 0, 0, 180);
            };
            button.LostKeyboardFocus += delegate
            { Pose(state, 1, 0, 0, 150); };
            // Disabling the button snaps it to neutral at once, because later enter and press
            // handlers skip the pose while it is disabled.
            button.IsEnabledChanged += delegate
            { if (!button.IsEnabled) Stop(state); };
        }

        /// <summary>
        /// Hover enlarges by 7 percent, lifts by 3 pixels and tilts by -3 degrees. Leaving is
        /// ignored while the owning category card is hovered.
        /// </summary>
        public void Icon(Image image)
        {
            State state = Prepare(image);
            image.MouseEnter += delegate
            {
                Pose(state, 1.070, -3, -3, 220);
            };
            image.MouseLeave += delegate
            {
                if (state.CategoryHovered) return;
                Pose(state, 1, 0, 0, 260);
            };
        }

        public void Category(Border card, Image image)
        {
            // Shares the image's State with Icon when both are applied to the same image, which
            // lets CategoryHovered coordinate their leave handlers.
            State state = Prepare(image);
            card.MouseEnter += delegate
            {
                state.CategoryHovered = true;
                Pose(state, 1.070, -3, -3, 220);
            };
            card.MouseLeave += delegate
            {
                state.CategoryHovered = false;
                Pose(state, 1, 0, 0, 260);
            };
        }

        /// <summary>
        /// The page slides up from 7 pixels below to 0. Up to twelve visible images then pop in
        /// from 0.91 scale, a -4 degree tilt and 9 pixels lower.
        /// </summary>
        public void EnterPage(FrameworkElement page,
            ScrollViewer viewport)
        {
            if (!Allowed(page)) return;
            State pageState = Prepare(page);
            Tween(pageState, pageState.Offset, TranslateTransform.YProperty,
                7, 0, 220);
            int index = 0;
            foreach (Image image in VisibleImages(page, viewport).Take(12))
            {
                State icon = Prepare(image);
                // The stagger is 24 ms per image, capped at the seventh. Index 3 gives 72 ms, and
                // index 8 gives min(8, 6) × 24 = 144 ms, the same as index 6.
                int delay = Math.Min(index++, 6) * 24;
                Tween(icon, icon.Scale, ScaleTransform.ScaleXProperty,
                    .910, 1, 280, delay);
                Tween(icon, icon.Scale, ScaleTransform.ScaleYProperty,
                    .910, 1, 280, delay);
                Tween(icon, icon.Turn, RotateTransform.AngleProperty,
                    -4, 0, 280, delay);
                Tween(icon, icon.Offset, TranslateTransform.YProperty,
                    9, 0, 280, delay);
            }
        }

        /// <summary>
        /// Walks the visual tree depth first and yields images in tree order. The viewport must be
        /// a visual ancestor of root for TransformToAncestor to succeed.
        /// </summary>
        IEnumerable<Image> VisibleImages(DependencyObject root,
            ScrollViewer viewport)
        {
            for (int i = 0;
                i < VisualTreeHelper.GetChildrenCount(root); i++)
            {
                DependencyObject child =
                    VisualTreeHelper.GetChild(root, i);
                Image image = child as Image;
                if (image != null && image.IsVisible &&
                    image.ActualWidth >= 32)
                {
                    // Maps the image's own rectangle into viewport coordinates, so an image
                    // scrolled fully out of view fails the intersection test.
                    Rect bounds = image.TransformToAncestor(viewport)
                        .TransformBounds(new Rect(image.RenderSize));
                    if (bounds.IntersectsWith(new Rect(0, 0,
                        viewport.ActualWidth, viewport.ActualHeight)))
                        yield return image;
                    // A qualifying image is never searched for nested children, whether or not it
                    // is in view. Hidden images and those under 32 pixels wide are searched
                    // through instead.
                    continue;
                }
                foreach (Image nested in VisibleImages(child, viewport))
                    yield return nested;
            }
        }

        /// <summary>
        /// Element handlers stay attached after disposal, but Allowed returns false once disposed
        /// is set, so later poses and page entries do nothing.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            StopAll();
            disposed = true;
            states.Clear();
            SystemParameters.StaticPropertyChanged -=
                SystemSettingChanged;
            if (window != null)
            {
                window.IsVisibleChanged -= VisibilityChanged;
                window.StateChanged -= WindowStateChanged;
                window = null;
            }
        }
    }
}
