/*
 * Drives switch-thumb and button-press motion, keeping per-element state in weak tables keyed by
 * the element. SetSwitch and SetButtonPressed follow one sequence: snapshot the displayed
 * transform values, bump a generation counter, remove running animations, write the final values
 * as base values, then optionally animate from the snapshot with FillBehavior.Stop. When those
 * clocks end, the properties fall back to the base values already written. AttachButton subscribes
 * a button to IsPressed and lifecycle changes, and ButtonParts finds the transforms in the
 * button's template. The getters report live values, including any running animation.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PearlMonitor
{
    // State never depends on animation completion. Rapid clicks bump the
    // priority generation, and WPF handoff replaces the previous animations.
    internal static class SoftMotion
    {
        /// <summary>
        /// Horizontal distance the thumb slides: 0 when off, 16 when on.
        /// </summary>
        private const double Travel = 16.0;
        /// <summary>
        /// Weak keys let a discarded element be collected along with its entry; the button table
        /// below works the same way.
        /// </summary>
        private static readonly ConditionalWeakTable<Border, SwitchState> states =
            new ConditionalWeakTable<Border, SwitchState>();
        private static readonly ConditionalWeakTable<Button, ButtonState> buttonStates =
            new ConditionalWeakTable<Button, ButtonState>();
        private static readonly DependencyPropertyDescriptor pressedDescriptor =
            DependencyPropertyDescriptor.FromProperty(ButtonBase.IsPressedProperty, typeof(ButtonBase));
        /// <summary>
        /// Scale comes before Slide inside Transform, so the thumb squashes about its center before
        /// it is moved. Generation rises with each applied change, which lets a Completed handler
        /// from an older animation see that it is stale.
        /// </summary>
        private sealed class SwitchState
        {
            internal ScaleTransform Scale;
            internal TranslateTransform Slide;
            internal TransformGroup Transform;
            internal bool Initialized;
            internal bool Enabled;
            internal bool Animating;
            internal int Generation;
        }

        /// <summary>
        /// Surface, Scale and Move are the template parts last adopted by ButtonParts, or null when
        /// none were found. Attached makes AttachButton subscribe only once, and Watching tracks
        /// the descriptor subscription. PressedChanged is stored so the same delegate instance can
        /// later be removed.
        /// </summary>
        private sealed class ButtonState
        {
            internal FrameworkElement Surface;
            internal ScaleTransform Scale;
            internal TranslateTransform Move;
            internal bool Attached;
            internal bool Watching;
            internal bool Initialized;
            internal bool Pressed;
            internal bool Animating;
            internal int Generation;
            internal EventHandler PressedChanged;
        }

        /// <summary>
        /// Moves the thumb to its on or off position and recolors the track, animating only when
        /// asked and allowed. Must run on the elements' dispatcher thread.
        /// </summary>
        internal static void SetSwitch(Border track, Border thumb, bool enabled, bool animate)
        {
            if (track == null) throw new ArgumentNullException("track");
            if (thumb == null) throw new ArgumentNullException("thumb");
            track.VerifyAccess();
            thumb.VerifyAccess();

            SwitchState state;
            if (!states.TryGetValue(thumb, out state))
            {
                // On first use the start offset follows the current alignment: a right-aligned
                // thumb starts at 16, so it stays in place when it is switched to left alignment
                // below.
                var start = thumb.HorizontalAlignment == HorizontalAlignment.Right ? Travel : 0.0;
                state = new SwitchState
                {
                    Scale = new ScaleTransform(1, 1),
                    Slide = new TranslateTransform(start, 0),
                    Transform = new TransformGroup()
                };
                state.Transform.Children.Add(state.Scale);
                state.Transform.Children.Add(state.Slide);
                states.Add(thumb, state);
            }

            // One positional system only: left edge + RenderTransform slide.
            // This prevents stale right-alignment animation targets from winning.
            thumb.HorizontalAlignment = HorizontalAlignment.Left;
            thumb.RenderTransformOrigin = new Point(0.5, 0.5);
            if (!ReferenceEquals(thumb.RenderTransform, state.Transform))
                thumb.RenderTransform = state.Transform;
            track.Background = new SolidColorBrush(enabled
                ? Color.FromRgb(0xAF, 0x75, 0xAA)
                : Color.FromRgb(0xCF, 0xC8, 0xD3));

            // Motion needs the caller's request, the system's client-area animation setting and a
            // loaded thumb; otherwise the change snaps into place.
            var useMotion = animate && SystemParameters.ClientAreaAnimation && thumb.IsLoaded;
            var destination = enabled ? Travel : 0.0;
            // Only the animated path skips a repeat of the current target. An unanimated call
            // always rewrites the resting values, which also cancels a running slide.
            if (useMotion && state.Initialized && state.Enabled == enabled)
                return; // Do not restart if a stale invisible release arrives.

            // While a clock runs, these reads return animated values, so a reversal starts from
            // what is on screen. A thumb at X 8 on its way on, then switched off, slides from 8 to
            // 0.
            var from = state.Slide.X;
            var scaleX = state.Scale.ScaleX;
            var scaleY = state.Scale.ScaleY;
            // Base values are written before any animation starts, so the final state never
            // depends on Completed.
            var generation = ++state.Generation;
            ClearAnimations(state);
            state.Initialized = true;
            state.Enabled = enabled;
            SetRestingValues(state, destination);

            if (!useMotion)
            {
                state.Animating = false;
                return;
            }

            state.Animating = true;
            var duration = new Duration(TimeSpan.FromMilliseconds(220));
            var slide = new DoubleAnimation(from, destination, duration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
            // Width bulges to 1.10 while height drops to 0.90, then each crosses slightly past 1
            // the other way before settling.
            var scaleXAnimation = Squash(scaleX, 1.10, 0.985, duration);
            var scaleYAnimation = Squash(scaleY, 0.90, 1.015, duration);
            // Does its work only for the latest change; it removes the finished clocks and
            // rewrites the resting values.
            slide.Completed += delegate
            {
                if (state.Generation != generation)
                    return;
                ClearAnimations(state);
                SetRestingValues(state, destination);
                state.Animating = false;
            };

            // All three animations last 220 ms, so the slide's Completed stands for all of them.
            state.Scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                scaleXAnimation, HandoffBehavior.SnapshotAndReplace);
            state.Scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                scaleYAnimation, HandoffBehavior.SnapshotAndReplace);
            state.Slide.BeginAnimation(TranslateTransform.XProperty,
                slide, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>
        /// Key times are 0, 65, 155 and 220 ms: the track holds current, then eases to pressed,
        /// then to rebound, then to 1.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames Squash(double current,
            double pressed, double rebound, Duration duration)
        {
            var value = new DoubleAnimationUsingKeyFrames
            {
                Duration = duration,
                FillBehavior = FillBehavior.Stop
            };
            // Starting from the caller's snapshot lets an interrupted squash continue from the
            // visible scale.
            value.KeyFrames.Add(new DiscreteDoubleKeyFrame(current, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            value.KeyFrames.Add(new EasingDoubleKeyFrame(pressed,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(65)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            value.KeyFrames.Add(new EasingDoubleKeyFrame(rebound,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(155)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            value.KeyFrames.Add(new EasingDoubleKeyFrame(1,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            return value;
        }

        /// <summary>
        /// A null animation removes the clocks on each property, leaving the base values in effect.
        /// </summary>
        private static void ClearAnimations(SwitchState state)
        {
            state.Slide.BeginAnimation(TranslateTransform.XProperty, null);
            state.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            state.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }

        private static void SetRestingValues(SwitchState state, double x)
        {
            state.Slide.X = x;
            state.Slide.Y = 0;
            state.Scale.ScaleX = 1;
            state.Scale.ScaleY = 1;
        }

        /// <summary>
        /// For a thumb never passed to SetSwitch, this applies the same alignment rule as the
        /// first-use start.
        /// </summary>
        internal static double GetSwitchPosition(Border thumb)
        {
            SwitchState state;
            return states.TryGetValue(thumb, out state)
                ? state.Slide.X
                : (thumb.HorizontalAlignment == HorizontalAlignment.Right ? Travel : 0.0);
        }

        internal static Size GetSwitchScale(Border thumb)
        {
            SwitchState state;
            return states.TryGetValue(thumb, out state)
                ? new Size(state.Scale.ScaleX, state.Scale.ScaleY)
                : new Size(1, 1);
        }

        /// <summary>
        /// True from the start of an animated change until its own Completed handler runs; a newer
        /// change or an unanimated call resets it.
        /// </summary>
        internal static bool IsSwitchAnimating(Border thumb)
        {
            SwitchState state;
            return states.TryGetValue(thumb, out state) && state.Animating;
        }

        internal static bool HasSwitchAnimationClocks(Border thumb)
        {
            SwitchState state;
            return states.TryGetValue(thumb, out state) &&
                   (state.Slide.HasAnimatedProperties || state.Scale.HasAnimatedProperties);
        }

        /// <summary>
        /// Registers a button once; later calls return early. Only IsPressed notifications animate,
        /// while load, unload and enable changes snap.
        /// </summary>
        internal static void AttachButton(Button button)
        {
            if (button == null) throw new ArgumentNullException("button");
            button.VerifyAccess();
            var state = ButtonStateFor(button);
            if (state.Attached)
                return;
            state.Attached = true;
            state.PressedChanged = delegate { SetButtonPressed(button, button.IsPressed, true); };
            button.Loaded += delegate
            {
                WatchButton(button, state);
                SetButtonPressed(button, button.IsPressed, false);
            };
            // Removing the handler on unload releases the descriptor's hold on the button; a later
            // Loaded subscribes again.
            button.Unloaded += delegate
            {
                UnwatchButton(button, state);
                SetButtonPressed(button, false, false);
            };
            button.IsEnabledChanged += delegate
            {
                SetButtonPressed(button, button.IsEnabled && button.IsPressed, false);
            };

            // Loaded does not fire again for a button that is already loaded, so its setup runs
            // here.
            if (button.IsLoaded)
            {
                WatchButton(button, state);
                SetButtonPressed(button, button.IsPressed, false);
            }
        }

        private static ButtonState ButtonStateFor(Button button)
        {
            ButtonState state;
            if (!buttonStates.TryGetValue(button, out state))
            {
                state = new ButtonState();
                buttonStates.Add(button, state);
            }
            return state;
        }

        private static void WatchButton(Button button, ButtonState state)
        {
            if (state.Watching) return;
            pressedDescriptor.AddValueChanged(button, state.PressedChanged);
            state.Watching = true;
        }

        private static void UnwatchButton(Button button, ButtonState state)
        {
            if (!state.Watching) return;
            pressedDescriptor.RemoveValueChanged(button, state.PressedChanged);
            state.Watching = false;
        }

        /// <summary>
        /// The template must name a FrameworkElement "Surface" whose RenderTransform is a
        /// TransformGroup holding a ScaleTransform first and a TranslateTransform second. Returns
        /// false when any of these is missing.
        /// </summary>
        private static bool ButtonParts(Button button, ButtonState state)
        {
            // Builds the visual tree from the template if it is not built yet, so FindName can see
            // the part.
            button.ApplyTemplate();
            var surface = button.Template == null ? null :
                button.Template.FindName("Surface", button) as FrameworkElement;
            var transform = surface == null ? null :
                surface.RenderTransform as TransformGroup;
            var scale = transform != null && transform.Children.Count > 0 ?
                transform.Children[0] as ScaleTransform : null;
            var move = transform != null && transform.Children.Count > 1 ?
                transform.Children[1] as TranslateTransform : null;
            if (surface == null || scale == null || move == null)
            {
                // The generation bump stops a pending Completed handler from using parts that are
                // about to be dropped. Old transforms are reset so they do not stay squashed.
                state.Generation++;
                if (state.Scale != null && state.Move != null)
                {
                    ClearButtonAnimations(state);
                    SetButtonValues(state, false);
                }
                state.Surface = null; state.Scale = null; state.Move = null;
                state.Initialized = false; state.Animating = false;
                return false;
            }
            // Templates can freeze reusable transforms. Adopt a mutable local
            // copy so rebinding cannot crash during a Dispatcher notification.
            if (transform.IsFrozen || scale.IsFrozen || move.IsFrozen)
            {
                // Clone gives a modifiable copy including its children, so scale and move are read
                // again from the copy; the reference check below then adopts them.
                transform = transform.Clone();
                surface.RenderTransform = transform;
                scale = (ScaleTransform)transform.Children[0];
                move = (TranslateTransform)transform.Children[1];
            }
            // When the surface or its transforms differ from the ones bound before, the old parts
            // are reset and released. Initialized is cleared so the next call applies values even
            // if the pressed state is unchanged.
            if (!ReferenceEquals(state.Surface, surface) ||
                !ReferenceEquals(state.Scale, scale) || !ReferenceEquals(state.Move, move))
            {
                state.Generation++;
                if (state.Scale != null && state.Move != null)
                {
                    ClearButtonAnimations(state);
                    SetButtonValues(state, false);
                }
                state.Surface = surface;
                state.Scale = scale;
                state.Move = move;
                state.Initialized = false;
                state.Animating = false;
                surface.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            return true;
        }

        /// <summary>
        /// Works on any button, attached or not, using SetSwitch's sequence: snapshot, generation,
        /// clear, resting values, then optional animation.
        /// </summary>
        internal static void SetButtonPressed(Button button, bool pressed, bool animate)
        {
            if (button == null) throw new ArgumentNullException("button");
            button.VerifyAccess();
            var state = ButtonStateFor(button);
            // A disabled button always rests in the released look.
            pressed = pressed && button.IsEnabled;
            if (!ButtonParts(button, state))
            {
                state.Initialized = false;
                return;
            }

            var useMotion = animate && SystemParameters.ClientAreaAnimation && button.IsLoaded;
            // Skipping a repeat of the current target keeps a duplicate IsPressed notification
            // from restarting the motion.
            if (useMotion && state.Initialized && state.Pressed == pressed)
                return;

            var scaleX = state.Scale.ScaleX;
            var scaleY = state.Scale.ScaleY;
            var offset = state.Move.Y;
            var generation = ++state.Generation;
            ClearButtonAnimations(state);
            state.Pressed = pressed;
            state.Initialized = true;
            SetButtonValues(state, pressed);
            if (!useMotion)
            {
                state.Animating = false;
                return;
            }

            state.Animating = true;
            DoubleAnimationBase x, y, move;
            if (pressed)
            {
                // Press is a 75 ms ease to the resting pressed values, so it ends without a jump.
                var duration = new Duration(TimeSpan.FromMilliseconds(75));
                x = PressAnimation(scaleX, 0.97, duration);
                y = PressAnimation(scaleY, 0.93, duration);
                move = PressAnimation(offset, 1, duration);
            }
            else
            {
                // Release runs 240 ms through an overshoot and a settle. From a full press, ScaleY
                // goes 0.93, then 1.035 at 95 ms, 0.990 at 175 ms and 1 at 240 ms; the offset goes
                // 1, -0.35, 0.1, 0.
                x = ButtonRebound(scaleX, 1.022, 0.994, 1);
                y = ButtonRebound(scaleY, 1.035, 0.990, 1);
                move = ButtonRebound(offset, -0.35, 0.1, 0);
            }
            // Both branches give their three animations one shared duration, so the offset's
            // Completed covers all three and reapplies the captured pressed state.
            move.Completed += delegate
            {
                if (state.Generation != generation)
                    return;
                ClearButtonAnimations(state);
                SetButtonValues(state, pressed);
                state.Animating = false;
            };
            state.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, x, HandoffBehavior.SnapshotAndReplace);
            state.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, y, HandoffBehavior.SnapshotAndReplace);
            state.Move.BeginAnimation(TranslateTransform.YProperty, move, HandoffBehavior.SnapshotAndReplace);
        }

        private static DoubleAnimation PressAnimation(double from, double to, Duration duration)
        {
            return new DoubleAnimation(from, to, duration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.Stop
            };
        }

        /// <summary>
        /// Keyframes sit at 0, 95, 175 and 240 ms: current, then overshoot, then settle, then
        /// final.
        /// </summary>
        private static DoubleAnimationUsingKeyFrames ButtonRebound(double current,
            double overshoot, double settle, double final)
        {
            var value = new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(240)),
                FillBehavior = FillBehavior.Stop
            };
            value.KeyFrames.Add(new DiscreteDoubleKeyFrame(current,
                KeyTime.FromTimeSpan(TimeSpan.Zero)));
            value.KeyFrames.Add(new EasingDoubleKeyFrame(overshoot,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(95)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            value.KeyFrames.Add(new EasingDoubleKeyFrame(settle,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(175)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            value.KeyFrames.Add(new EasingDoubleKeyFrame(final,
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(240)),
                new QuadraticEase { EasingMode = EasingMode.EaseOut }));
            return value;
        }

        private static void ClearButtonAnimations(ButtonState state)
        {
            state.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            state.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            state.Move.BeginAnimation(TranslateTransform.YProperty, null);
        }

        /// <summary>
        /// Pressed means 0.97 by 0.93 scale shifted down 1 unit; released means unit scale with no
        /// shift.
        /// </summary>
        private static void SetButtonValues(ButtonState state, bool pressed)
        {
            state.Scale.ScaleX = pressed ? 0.97 : 1;
            state.Scale.ScaleY = pressed ? 0.93 : 1;
            state.Move.Y = pressed ? 1 : 0;
        }

        /// <summary>
        /// These three readers fall back to 1 by 1, 0 and false when no template parts are bound.
        /// </summary>
        internal static Size GetButtonScale(Button button)
        {
            ButtonState state;
            return buttonStates.TryGetValue(button, out state) && state.Scale != null
                ? new Size(state.Scale.ScaleX, state.Scale.ScaleY) : new Size(1, 1);
        }

        internal static double GetButtonOffset(Button button)
        {
            ButtonState state;
            return buttonStates.TryGetValue(button, out state) && state.Move != null ? state.Move.Y : 0;
        }

        internal static bool IsButtonAnimating(Button button)
        {
            ButtonState state;
            return buttonStates.TryGetValue(button, out state) && state.Animating;
        }

        internal static bool HasButtonAnimationClocks(Button button)
        {
            ButtonState state;
            return buttonStates.TryGetValue(button, out state) && state.Scale != null && state.Move != null &&
                   (state.Scale.HasAnimatedProperties || state.Move.HasAnimatedProperties);
        }
    }
}
