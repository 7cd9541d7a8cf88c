namespace FTPRushMaui.Controls;

/// <summary>
/// A check mark with a caption. A tap toggles IsChecked, then raises CheckTapped; CheckedChanged
/// follows every change of IsChecked, also one made by a binding or by code.
/// </summary>
public class CheckBox : ContentView
{
    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(CheckBox), false,
        BindingMode.TwoWay, propertyChanged: (b, o, n) => ((CheckBox)b).OnCheckedChanged((bool)n));

    public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(CheckBox), null,
        propertyChanged: (b, o, n) => ((CheckBox)b)._label.Text = (string)n);

    readonly Label _mark = new() { Text = "☐", FontSize = 22, TextColor = Colors.Black, VerticalOptions = LayoutOptions.Center };
    readonly Label _label = new() { TextColor = Colors.Black, VerticalOptions = LayoutOptions.Center };

    public event EventHandler<bool> CheckTapped;
    public event EventHandler<bool> CheckedChanged;

    public CheckBox()
    {
        Content = new HorizontalStackLayout { Spacing = 6, Padding = new Thickness(4), Children = { _mark, _label } };
        var tap = new TapGestureRecognizer();
        tap.Tapped += (s, e) => Tap();
        GestureRecognizers.Add(tap);
    }

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    /// <summary>
    /// What a tap does.
    /// </summary>
    public void Tap()
    {
        IsChecked = !IsChecked;
        CheckTapped?.Invoke(this, IsChecked);
    }

    void OnCheckedChanged(bool value)
    {
        _mark.Text = value ? "☑" : "☐";
        CheckedChanged?.Invoke(this, value);
    }
}
