namespace Baton.Helpers
{
    /// <summary>
    /// Scales its content with a pinch, around the pinch point; the content never shrinks below its
    /// own size.
    /// </summary>
    public class PinchToZoomContainer : ContentView
    {
        private double _scale = 1;

        public PinchToZoomContainer()
        {
            var pinch = new PinchGestureRecognizer();
            pinch.PinchUpdated += OnPinchUpdated;
            GestureRecognizers.Add(pinch);
        }

        private void OnPinchUpdated(object sender, PinchGestureUpdatedEventArgs e)
        {
            if (Content == null) return;

            if (e.Status == GestureStatus.Started)
            {
                _scale = Content.Scale;
                Content.AnchorX = e.ScaleOrigin.X;
                Content.AnchorY = e.ScaleOrigin.Y;
            }
            else if (e.Status == GestureStatus.Running)
            {
                // e.Scale is the change since the last update, so it accumulates.
                _scale = Math.Max(1, _scale * e.Scale);
                Content.Scale = _scale;
            }
        }
    }
}
