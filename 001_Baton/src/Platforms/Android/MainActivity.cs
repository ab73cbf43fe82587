/*
 * Android entry activity that inspects every touch before normal dispatch and hides the soft
 * keyboard when a gesture ends as a tap outside the focused text field. Down records the start
 * point, Move marks the gesture as a drag once it leaves the tap tolerance, and Up acts only when
 * no drag was seen.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics;

namespace Baton
{
    /// <summary>
    /// Listing these configuration changes lets rotation, theme and density changes reach the
    /// running activity instead of recreating it.
    /// </summary>
    [Activity(
        Theme = "@style/Maui.SplashTheme",
        MainLauncher = true,
        LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges =
            ConfigChanges.ScreenSize |
            ConfigChanges.Orientation |
            ConfigChanges.UiMode |
            ConfigChanges.ScreenLayout |
            ConfigChanges.SmallestScreenSize |
            ConfigChanges.Density
    )]
    public class MainActivity : MauiAppCompatActivity
    {
        private float _downX;
        private float _downY;
        private bool _moved;
        /// <summary>
        /// Tolerance in raw screen pixels, checked per axis: a 15 px right, 15 px down movement
        /// still counts as a tap, while 21 px on either axis makes it a drag.
        /// </summary>
        private readonly float _tapSlop = 20f;

        public override bool DispatchTouchEvent(Android.Views.MotionEvent? ev)
        {
            if (ev is null)
                return base.DispatchTouchEvent(null!);

            switch (ev.Action)
            {
                case Android.Views.MotionEventActions.Down:
                    // Raw coordinates are screen-relative, matching the global rectangle compared
                    // on release.
                    _downX = ev.RawX;
                    _downY = ev.RawY;
                    _moved = false;
                    break;

                case Android.Views.MotionEventActions.Move:
                    // Once set, the drag flag stays true until the next Down resets it.
                    if (!_moved)
                    {
                        var dx = System.Math.Abs(ev.RawX - _downX);
                        var dy = System.Math.Abs(ev.RawY - _downY);
                        if (dx > _tapSlop || dy > _tapSlop)
                            _moved = true;
                    }
                    break;

                case Android.Views.MotionEventActions.Up:
                    if (_moved == false)
                    {
                        TryDismissKeyboardIfTapOutside(ev);
                    }
                    break;
            }

            // The event is always passed on, so the tap still reaches the view beneath it.
            return base.DispatchTouchEvent(ev);
        }

        private void TryDismissKeyboardIfTapOutside(Android.Views.MotionEvent ev)
        {
            var focused = CurrentFocus;
            if (focused is null) return;

            // Only relevant while an editor is focused
            if (focused is not Android.Widget.EditText) return;

            var rect = new Rect();
            focused.GetGlobalVisibleRect(rect);

            // If tap is outside the focused field bounds -> dismiss keyboard
            if (!rect.Contains((int)ev.RawX, (int)ev.RawY))
            {
                focused.ClearFocus();
                HideKeyboard(focused);
            }
        }

        private void HideKeyboard(Android.Views.View view)
        {
            // Any exception from the service lookup or hide call is ignored, leaving the keyboard
            // as it was.
            try
            {
                var imm = (Android.Views.InputMethods.InputMethodManager?)GetSystemService(Android.Content.Context.InputMethodService);
                var token = view?.WindowToken;
                if (token != null)
                    imm?.HideSoftInputFromWindow(token, 0);
            }
            catch { /* ignore */ }
        }
    }
}
