/*
 * Draws a 48 by 48 open arc and turns it about its centre. A change of the State dependency
 * property, which the constructor binds to BranelorSpinnerState of the DataContext, starts an
 * endless one-second turn from 0 to 360 degrees for the value 1 and removes it for any other
 * value. The arc and the change callback share one RotateTransform.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace BranelorWpfSpinningBranelorLogo
{
    /// <summary>
    /// A logo that spins while its state is 1 and stands still otherwise.
    /// The state is bound to the property BranelorSpinnerState of the DataContext.
    /// </summary>
    public class SpinningBranelorLogoCtrl : UserControl
    {
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register(
            nameof(State), typeof(int), typeof(SpinningBranelorLogoCtrl), new PropertyMetadata(0, OnStateChanged));

        private readonly RotateTransform rotation = new RotateTransform();

        /// <summary>
        /// 1: spinning, else: standing still
        /// </summary>
        public int State
        {
            get { return (int)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        public SpinningBranelorLogoCtrl()
        {
            Width = 48;
            Height = 48;
            Content = new Path
            {
                Data = Geometry.Parse("M 24,4 A 20,20 0 1 1 4,24"),
                Stroke = Brushes.SteelBlue,
                StrokeThickness = 6,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = rotation
            };
            // The binding names no source, so it follows the DataContext the control inherits;
            // until that context gives the property, State keeps its default 0 and no animation
            // starts.
            SetBinding(StateProperty, new Binding("BranelorSpinnerState"));
        }

        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Passing null to BeginAnimation removes the running animation, so the arc snaps back
            // to the base angle 0 rather than stopping where it was.
            var spin = (int)e.NewValue == 1
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                : null;
            ((SpinningBranelorLogoCtrl)d).rotation.BeginAnimation(RotateTransform.AngleProperty, spin);
        }
    }
}
