/*
 * Restyles Border elements tagged "soft-card" into layered cards, and finds buttons to hand to
 * SoftMotion. Both entry points walk the logical tree from a root and collect all matches before
 * changing anything. Each card's child moves into a new grid, between a shadowed backdrop and a
 * non-interactive edge overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace PearlMonitor
{
    internal static class SoftCards
    {
        /// <summary>
        /// Freezing makes the brush read-only.
        /// </summary>
        private static Brush Brush(string color)
        {
            var value = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            value.Freeze();
            return value;
        }

        /// <summary>
        /// Walks depth first, root before children; each child list is copied to an array before
        /// recursing.
        /// </summary>
        internal static IEnumerable<DependencyObject> Walk(DependencyObject root)
        {
            yield return root;

            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray())
                foreach (var item in Walk(child))
                    yield return item;
        }

        internal static void Apply(DependencyObject root)
        {
            // ToArray finishes the walk before Decorate reparents children, so the tree does not
            // change during enumeration.
            foreach (var border in Walk(root).OfType<Border>().Where(x => Convert.ToString(x.Tag) == "soft-card").ToArray())
                Decorate(border);
        }

        internal static void AttachButtons(DependencyObject root)
        {
            foreach (var button in Walk(root).OfType<Button>().ToArray())
                SoftMotion.AttachButton(button);
        }

        private static void Decorate(Border host)
        {
            // The new tag stops a repeat Apply from decorating the same card twice.
            host.Tag = "soft-card-applied";
            var content = host.Child;
            var background = host.Background;
            var padding = host.Padding;
            var border = host.BorderThickness;
            // The child is detached first because an element can have only one logical parent.
            host.Child = null;
            host.Background = null;
            host.BorderBrush = Brushes.Transparent;
            host.CornerRadius = new CornerRadius(20);

            var body = new Grid();
            host.Child = body;

            // Negative margins stretch the layers over the host's padding and border, which still
            // shape layout: padding 12 and border 1 give -13 on each side.
            var inset = new Thickness(-padding.Left - border.Left, -padding.Top - border.Top, -padding.Right - border.Right, -padding.Bottom - border.Bottom);
            // As the first child it paints under the content; it carries the original background
            // and the shadow, and it ignores hit testing.
            body.Children.Add(new Border
            {
                Background = background,
                BorderBrush = Brush("#D3BED9"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(20),
                Margin = inset,
                IsHitTestVisible = false,
                Focusable = false,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#9A739C"),
                    BlurRadius = 9,
                    ShadowDepth = 2.5,
                    Direction = 270,
                    Opacity = 0.14,
                    RenderingBias = System.Windows.Media.Effects.RenderingBias.Performance
                }
            });

            if (content != null)
                body.Children.Add(content);

            // As the last child its strokes draw over the content without taking input.
            var opticalEdge = new Grid { Margin = inset, IsHitTestVisible = false, Focusable = false };
            opticalEdge.Children.Add(new Border
            {
                BorderBrush = Brush("#CDB1D4"),
                BorderThickness = new Thickness(1.15),
                CornerRadius = new CornerRadius(20)
            });
            opticalEdge.Children.Add(new Border
            {
                BorderBrush = Brush("#B3FFFFFF"),
                BorderThickness = new Thickness(0.8),
                CornerRadius = new CornerRadius(18.3),
                Margin = new Thickness(1.6)
            });
            body.Children.Add(opticalEdge);
        }
    }
}
