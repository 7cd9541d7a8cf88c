// Stands in for the RGPopup.Maui popup library: the popup stack shown over the window's page.
using RGPopup.Maui.Pages;

namespace RGPopup.Maui.Services
{
    public class PopupNavigation
    {
        public static PopupNavigation Instance { get; } = new PopupNavigation();

        readonly List<PopupPage> _stack = new List<PopupPage>();

        public IReadOnlyList<PopupPage> PopupStack => _stack;

        public async Task PushAsync(PopupPage page, bool animate = true)
        {
            if (_stack.Contains(page))
                throw new InvalidOperationException("The page has been pushed already");
            _stack.Add(page);
            // Hosted by the window's page: resources, bindings, alerts and Appearing go through it.
            var host = Application.Current?.Windows.FirstOrDefault()?.Page;
            if (host != null && host != page)
                page.Parent = host;
            page.SendAppearing();
            await Task.CompletedTask;
        }

        public Task PopAsync(bool animate = true)
        {
            if (_stack.Count == 0)
                return Task.FromException(new IndexOutOfRangeException("No Page in PopupStack"));
            return RemovePageAsync(_stack[^1], animate);
        }

        public async Task RemovePageAsync(PopupPage page, bool animate = true)
        {
            if (!_stack.Contains(page))
                throw new InvalidOperationException("The page has not been pushed yet or has been removed already");
            page.SendDisappearing();
            _stack.Remove(page);
            await Task.CompletedTask;
        }

        // The device back key: the top popup handles it, else it is popped. False when no popup is shown.
        public static bool HandleBackPress()
        {
            var stack = Instance._stack;
            if (stack.Count == 0)
                return false;
            var top = stack[^1];
            if (!top.SendBackButtonPressed() && stack.Contains(top))
                _ = Instance.RemovePageAsync(top);
            return true;
        }
    }
}
