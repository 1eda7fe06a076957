/*
 * An adorner that paints a brush-filled rectangle of the given size at the adorned element's
 * origin, shifted by two offsets. Setting either offset asks the adorner layer to update, and that
 * update fetches the transform again and applies the new translation.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace FenraTor.RaceController.Views
{
    /// <summary>
    /// Draws a picture (brush) of the dragged item over the adorned element, moved by OffsetLeft and
    /// OffsetTop while the mouse moves.
    /// </summary>
    public class DragAdorner : Adorner
    {
        private readonly Size _size;
        private readonly Brush _brush;
        private double _offsetLeft;
        private double _offsetTop;

        public DragAdorner(UIElement adornedElement, Size size, Brush brush)
            : base(adornedElement)
        {
            _size = size;
            _brush = brush;
            // Keeps the adorner out of hit testing, so mouse hits pass through the picture to the
            // elements beneath it during the drag.
            IsHitTestVisible = false;
        }

        public double OffsetLeft
        {
            get => _offsetLeft;
            set
            {
                _offsetLeft = value;
                UpdatePosition();
            }
        }

        public double OffsetTop
        {
            get => _offsetTop;
            set
            {
                _offsetTop = value;
                UpdatePosition();
            }
        }

        /// <summary>
        /// Parent is null until the adorner is added to a layer; until then, setting an offset
        /// stores the value without redrawing.
        /// </summary>
        private void UpdatePosition() => (Parent as AdornerLayer)?.Update(AdornedElement);

        protected override void OnRender(DrawingContext drawingContext) =>
            drawingContext.DrawRectangle(_brush, null, new Rect(_size));

        public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
        {
            var result = new GeneralTransformGroup();
            result.Children.Add(base.GetDesiredTransform(transform));
            // The base transform comes first and the translation is appended, so the offsets are
            // measured from where the adorned element sits.
            result.Children.Add(new TranslateTransform(_offsetLeft, _offsetTop));
            return result;
        }
    }
}
