/*
 * Places a 20 by 20 black square on the paintSurface canvas for each pressed mouse button, near
 * the pointer position taken relative to this control. The mouse-move handler has no body.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AspectAnalyzerDesktop.Controls
{
    /// <summary>
    /// Interaction logic for PaintControl.xaml
    /// </summary>
    public partial class PaintControl : UserControl
    {

        List<Tuple<Point, Point>> Biclusters = new List<Tuple<Point, Point>>();

        public PaintControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Position of the latest press, relative to this control.
        /// </summary>
        Point currentPoint;
        /// <summary>
        /// Sets the square's top-left corner 30 units left of and above the press point. For
        /// example, a press at (100, 80) puts the corner at (70, 50).
        /// </summary>
        private void paintSurface_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                currentPoint = e.GetPosition(this);
                Rectangle newRect = new Rectangle();
                newRect.Stroke = new SolidColorBrush(Colors.Black);
                newRect.Fill = new SolidColorBrush(Colors.Black);
                newRect.Width = 20;
                newRect.Height = 20;
                // Replaces the black stroke assigned above with the system window frame brush.
                newRect.Stroke = SystemColors.WindowFrameBrush;
                Canvas.SetLeft(newRect, e.GetPosition(this).X - 30);
                Canvas.SetTop(newRect, e.GetPosition(this).Y - 30);
                paintSurface.Children.Add(newRect);
            }

        }

        private void paintSurface_MouseMove(object sender, MouseEventArgs e)
        {

        }
    }
}
