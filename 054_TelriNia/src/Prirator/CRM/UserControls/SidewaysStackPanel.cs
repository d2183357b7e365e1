namespace TelriNia.Prirator.CRM.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class SidewaysStackPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0;
            double height = 0;
            foreach (var child in this.Children)
            {
                // Each child is measured with its axes swapped, because it is drawn turned a
                // quarter turn, so the panel's available width becomes the child's height limit
                // and its length is unbounded.
                child.Measure(new Size(double.PositiveInfinity, availableSize.Width));
                // A child's desired width becomes vertical extent once it is rotated, so the stack
                // height is the sum of widths. For example, children 40 and 60 wide give a height
                // of 100.
                height += child.DesiredSize.Width;
                // The panel width is the tallest child's height, since rotated heights lie across
                // the panel.
                width = Math.Max(width, child.DesiredSize.Height);
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var offset = 0.0;
            foreach (var child in this.Children)
            {
                // Children are laid out in unrotated coordinates at the running offset, with their
                // height set to the panel width so that, once rotated, each one fills the panel
                // across.
                child.Arrange(new Rect()
                {
                    X = 0,
                    Y = offset,
                    Width = child.DesiredSize.Width,
                    Height = finalSize.Width,
                });
                offset += child.DesiredSize.Width;
                // A 90 degree turn about the top-left corner swings the child to negative X, and
                // the translate by the panel width moves it back inside the panel. The rotation
                // must be added to the group before the translate.
                var transform = new RotateTransform()
                {
                    Angle = 90
                };

                var translateTransform = new TranslateTransform()
                {
                    X = finalSize.Width,
                };

                var transformGroup = new TransformGroup();
                transformGroup.Children.Add(transform);
                transformGroup.Children.Add(translateTransform);
                child.RenderTransform = transformGroup;
            }

            return finalSize;
        }
    }
}
