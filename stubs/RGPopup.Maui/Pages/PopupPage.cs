// Stands in for the RGPopup.Maui popup library: the popup page.
using RGPopup.Maui.Services;

namespace RGPopup.Maui.Pages
{
    public class PopupPage : ContentPage
    {
        public static readonly BindableProperty CloseWhenBackgroundIsClickedProperty =
            BindableProperty.Create(nameof(CloseWhenBackgroundIsClicked), typeof(bool), typeof(PopupPage), true);

        public bool CloseWhenBackgroundIsClicked
        {
            get => (bool)GetValue(CloseWhenBackgroundIsClickedProperty);
            set => SetValue(CloseWhenBackgroundIsClickedProperty, value);
        }

        // A tap on the dimmed background: removes this popup when allowed; returns whether it did.
        public bool SendBackgroundClicked()
        {
            if (!CloseWhenBackgroundIsClicked)
                return false;
            _ = PopupNavigation.Instance.RemovePageAsync(this);
            return true;
        }
    }
}
