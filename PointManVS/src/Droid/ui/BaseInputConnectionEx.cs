using Android.Views;
using Android.Views.InputMethods;

namespace PointManVS.Droid.ui
{
    /// <summary>
    /// Input connection of WebViewEx. The soft keyboard's Next and Done actions reach the page as
    /// the Tab and Enter keys, so Next moves to the following field and Done submits.
    /// </summary>
    public class BaseInputConnectionEx : BaseInputConnection
    {
        public BaseInputConnectionEx(View oTargetView, bool bFullEditor) : base(oTargetView, bFullEditor)
        {
        }

        public override bool PerformEditorAction(ImeAction eAction)
        {
            Keycode eKey = (eAction == ImeAction.Next) ? Keycode.Tab : Keycode.Enter;
            return SendKeyEvent(new KeyEvent(KeyEventActions.Down, eKey))
                && SendKeyEvent(new KeyEvent(KeyEventActions.Up, eKey));
        }
    }
}
