using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interactivity;

namespace PLC00xG2_Configurator.Helpers
{
    /// <summary>
    /// This behaviour is used to allow the content of popups to be reposition on each use.
    /// This addresses the issues with popup content being positioned using previous CustomPoppupPlacement.Point.
    /// </summary>
    /// <remarks>
    /// The system uses:-
    /// 1) Window.LocationChanged to detemine that, the popup should be re-positioned
    /// 2) Window.SizeChanged to detemine that, the popup should be re-positioned
    /// 3) UIElement.LayoutUpdated to determine that, that th popup content has been re-rendered with new size information.
    /// </remarks>
    public class AutoRepositionPopupBehavior : Behavior<Popup>
    {
        /// <summary>
        /// Guards against adding the window handlers again on each later open, which would make
        /// every window event reposition the popup several times.
        /// </summary>
        private bool isAttachedToWindow;

        /// <summary>
        /// One generator for every call: generators made in quick succession share a time seed and
        /// would give the same offset.
        /// </summary>
        private readonly Random random = new Random();

        protected override void OnAttached()
        {
            base.OnAttached();
            AssociatedObject.Opened += OnPopupOpened;
        }

        private void OnPopupOpened(object sender, EventArgs e)
        {
            // Once the handlers are attached, later opens need no further work because the window
            // events keep the placement updated.
            if (isAttachedToWindow)
            {
                return;
            }

            var parentWindow = Window.GetWindow(AssociatedObject) as Window;

            // A popup not yet inside a window has nothing to listen to; the flag stays false so
            // the next open tries again.
            if (parentWindow == null)
            {
                return;
            }

            parentWindow.LocationChanged += RepositionPopup;
            parentWindow.SizeChanged += RepositionPopup;
            // LayoutUpdated fires after any layout pass, so the placement is recomputed often,
            // including after the popup content has been measured with its new size.
            parentWindow.LayoutUpdated += RepositionPopup;

            isAttachedToWindow = true;
        }

        private void RepositionPopup(object sender, EventArgs e)
        {
            UpdatePlacementRectangle();
        }

        /// <summary>
        /// Setting PlacementRectangle to a value that differs from the current one is what makes
        /// the popup compute its position again.
        /// </summary>
        private void UpdatePlacementRectangle()
        {
            // In order to make the custom popup really re-evaluate its position,
            // we create a random decimal based offset so that the popup position actually changes
            AssociatedObject.PlacementRectangle = new Rect(new Point(random.NextDouble() / 1000, 0), new Size(7, 25));
        }
    }
}
