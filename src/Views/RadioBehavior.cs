namespace FTPRushMaui.Views;

/// <summary>
/// Makes the attached view one option of a radio group: a tap checks it, and checking one option
/// unchecks the others of the same GroupName on the same page.
/// </summary>
public class RadioBehavior : Behavior<View>
{
    public static readonly BindableProperty IsCheckedProperty = BindableProperty.Create(nameof(IsChecked), typeof(bool), typeof(RadioBehavior), false,
        propertyChanged: (b, o, n) => ((RadioBehavior)b).OnCheckedChanged((bool)n));

    readonly TapGestureRecognizer _tap = new();
    View _view;

    public RadioBehavior()
    {
        _tap.Tapped += (s, e) => IsChecked = true;
    }

    public string GroupName { get; set; }

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    protected override void OnAttachedTo(View view)
    {
        base.OnAttachedTo(view);
        _view = view;
        view.GestureRecognizers.Add(_tap);
    }

    protected override void OnDetachingFrom(View view)
    {
        view.GestureRecognizers.Remove(_tap);
        _view = null;
        base.OnDetachingFrom(view);
    }

    void OnCheckedChanged(bool isChecked)
    {
        if (!isChecked || _view == null) return;
        Element root = _view;
        while (root.Parent != null && root is not Page) root = root.Parent;
        var others = ((IVisualTreeElement)root).GetVisualTreeDescendants().OfType<View>()
            .SelectMany(v => v.Behaviors.OfType<RadioBehavior>())
            .Where(b => b != this && b.GroupName == GroupName);
        foreach (var other in others.ToList()) other.IsChecked = false;
    }
}
