/*
 * Stacks children from top to bottom and turns each one 90 degrees clockwise, so a child's natural
 * width becomes its vertical extent. Measure adds up those widths to get the panel's height and
 * takes the tallest child as its width. Arrange places each child at the running total and then
 * rotates it into place.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TelriNia.Prirator.CRM.UserControls
{
    public class SidewaysStackPanel : Panel
    {
        public SidewaysStackPanel()
        {
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0;
            double height = 0;
            foreach (UIElement child in Children)
            {
                // Each child is measured with the panel's width as its height, because that height
                // becomes its horizontal extent after rotation.
                child.Measure(new Size(Double.PositiveInfinity, availableSize.Width));
                height += child.DesiredSize.Width;
                width = Math.Max(width, child.DesiredSize.Height);
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double currentX = 0;
            foreach (UIElement child in Children)
            {
                child.Arrange(new Rect(0,
                                       currentX,
                                       child.DesiredSize.Width,
                                       finalSize.Width));
                currentX += child.DesiredSize.Width;

                // Rotating about the top-left corner swings the child to the left of its slot, and
                // translating by the panel width brings it back. For example, a child 50 wide at
                // offset 0 fills x from 0 to the panel width and y from 0 to 50.
                RotateTransform rotation = new RotateTransform()
                {
                    Angle = 90,
                };
                TranslateTransform translate = new TranslateTransform()
                {
                    X = finalSize.Width,
                };
                TransformGroup group = new TransformGroup();
                group.Children.Add(rotation);
                group.Children.Add(translate);
                child.RenderTransform = group;
            }
            return finalSize;
        }
    }
}
