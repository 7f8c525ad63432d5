// Stand-in for the BizzySpinner control of the Fenestra WPF library: a plain ring of dashes that
// shows and turns while Spin is true, and hides while it is false.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Fenestra
{
    public class BizzySpinner : UserControl
    {
        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            "Spin", typeof(bool), typeof(BizzySpinner), new PropertyMetadata(false, OnSpinChanged));

        readonly RotateTransform rotation = new RotateTransform();
        readonly Ellipse ring;

        public BizzySpinner()
        {
            ring = new Ellipse
            {
                Width = 40, Height = 40, StrokeThickness = 6, Stroke = Brushes.SteelBlue,
                StrokeDashArray = new DoubleCollection { 2, 1 },
                RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = rotation,
                Visibility = Visibility.Hidden
            };
            Content = ring;
        }

        public bool Spin
        {
            get { return (bool)GetValue(SpinProperty); }
            set { SetValue(SpinProperty, value); }
        }

        static void OnSpinChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            BizzySpinner spinner = (BizzySpinner)d;
            if ((bool)e.NewValue)
            {
                spinner.ring.Visibility = Visibility.Visible;
                spinner.rotation.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, new Duration(TimeSpan.FromSeconds(1))) { RepeatBehavior = RepeatBehavior.Forever });
            }
            else
            {
                spinner.rotation.BeginAnimation(RotateTransform.AngleProperty, null);
                spinner.ring.Visibility = Visibility.Hidden;
            }
        }
    }
}
