/*
 * Stacks its children from top to bottom and draws each one turned a quarter-turn clockwise.
 * Measuring swaps each child's width and height, and arranging places each child in an unturned
 * slot, then turns it into place with a render transform.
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
    public class SidewaysStackPanel : System.Windows.Controls.Panel
    {
        public SidewaysStackPanel()
            : base()
        {
 
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double maxlen = 0;
            double totlen = 0;
            foreach (UIElement child in Children)
            {
                // The height is capped by the panel's width because, once turned, a child's height
                // runs across the panel.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Width));
                totlen += child.DesiredSize.Width;
                maxlen = Math.Max(maxlen, child.DesiredSize.Height);
            }

            // Width and height come back swapped: children of 40x20 and 60x30 give 30 wide by 100
            // tall.
            return new Size(maxlen, totlen);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double pos = 0;

            foreach (UIElement child in Children)
            {
                Rect bounds = new Rect();

                bounds.X = 0;
                bounds.Y = pos;
                bounds.Width = child.DesiredSize.Width;

                // The slot is as tall as the panel is wide, so once turned the child spans the
                // whole width.
                bounds.Height = finalSize.Width;

                child.Arrange(bounds);

                // Each child moves down by its own width, so the slots start at 0, then 40, in the
                // example.
                pos = pos + child.DesiredSize.Width;

                RotateTransform rotation = new RotateTransform();
                rotation.Angle = 90;
                TranslateTransform translate = new TranslateTransform();
                translate.X = finalSize.Width;
                TransformGroup transforms = new TransformGroup();
                transforms.Children.Add(rotation);
                transforms.Children.Add(translate);
                // Turning about the top-left corner swings the child out to the left of its slot,
                // and shifting it right by the panel width brings it back inside.
                child.RenderTransform = transforms;
            }

            return finalSize;
        }
    }
}
