// Stand-in for Telerik UI for WPF (Telerik.Windows.Controls, .Input, .Navigation; licensed feed, not served here).
// Each control the Elrinex views use derives from the matching WPF control, with only the members the app uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls;

public class RadButton : Button
{
}

public class RadToggleButton : ToggleButton
{
}

public class RadRadioButton : RadToggleButton
{
    // A radio button is checked by a click and unchecked only through its binding.
    protected override void OnToggle()
    {
        if (IsChecked != true) IsChecked = true;
    }
}

public class RadToggleSwitchButton : RadToggleButton
{
}

public class RadListBox : ListBox
{
}

public class RadBusyIndicator : ContentControl
{
    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register(
        nameof(IsBusy), typeof(bool), typeof(RadBusyIndicator),
        new PropertyMetadata(false, (d, e) => ((RadBusyIndicator)d).OnIsBusyChanged((bool)e.NewValue)));

    public bool IsBusy
    {
        get => (bool)GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    private void OnIsBusyChanged(bool isBusy)
    {
        // While busy the content takes no input and the wait cursor shows.
        IsHitTestVisible = !isBusy;
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : null;
    }
}

public class RadDropDownButton : RadButton
{
    public static readonly DependencyProperty DropDownContentProperty = DependencyProperty.Register(
        nameof(DropDownContent), typeof(object), typeof(RadDropDownButton),
        new PropertyMetadata(null, (d, e) => ((RadDropDownButton)d)._popup.Child = e.NewValue as UIElement));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(RadDropDownButton),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, e) => ((RadDropDownButton)d)._popup.IsOpen = (bool)e.NewValue));

    private readonly Popup _popup;

    public RadDropDownButton()
    {
        _popup = new Popup { PlacementTarget = this, Placement = PlacementMode.Bottom, StaysOpen = false };
        _popup.Closed += (_, _) => IsOpen = false;
        // the drop-down content takes the button's DataContext, as in Telerik where it sits in the button's logical tree
        _popup.SetBinding(DataContextProperty, new System.Windows.Data.Binding(nameof(DataContext)) { Source = this });
    }

    public object? DropDownContent
    {
        get => GetValue(DropDownContentProperty);
        set => SetValue(DropDownContentProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    protected override void OnClick()
    {
        base.OnClick();
        IsOpen = !IsOpen;
    }
}

[ContentProperty(nameof(Content))]
public class RadNavigationView : ItemsControl
{
    public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
        nameof(Content), typeof(object), typeof(RadNavigationView));

    public static readonly DependencyProperty IsPaneOpenProperty = DependencyProperty.Register(
        nameof(IsPaneOpen), typeof(bool), typeof(RadNavigationView),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public bool IsPaneOpen
    {
        get => (bool)GetValue(IsPaneOpenProperty);
        set => SetValue(IsPaneOpenProperty, value);
    }
}

// Telerik's RadWindow is not a WPF Window: it keeps its settings and shows them in a WPF window made for each
// ShowDialog, whose owner (the given one, else the application's main window) is applied only then.
public class RadWindow
{
    public object? Header { get; set; }

    public bool CanMove { get; set; } = true;

    public double Height { get; set; } = double.NaN;

    public double Width { get; set; } = double.NaN;

    public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;

    public ResizeMode ResizeMode { get; set; } = ResizeMode.CanResize;

    public WindowStartupLocation WindowStartupLocation { get; set; }

    public Window? Owner { get; set; }

    public object? Content { get; set; }

    public void ShowDialog()
    {
        var owner = Owner ?? Application.Current.MainWindow;
        var window = new Window
        {
            Title = Header?.ToString(),
            Height = Height,
            Width = Width,
            HorizontalAlignment = HorizontalAlignment,
            ResizeMode = ResizeMode,
            WindowStartupLocation = WindowStartupLocation,
            Owner = owner,
            Content = Content
        };
        window.ShowDialog();
    }

    public static void Alert(DialogParameters parameters)
    {
        var text = parameters.Content?.ToString() ?? string.Empty;
        if (parameters.Owner is Window owner)
            MessageBox.Show(owner, text);
        else
            MessageBox.Show(text);
    }
}

public class DialogParameters
{
    public object? Content { get; set; }

    public ContentControl? Owner { get; set; }
}

public static class ParentOfTypeExtensions
{
    public static T? ParentOfType<T>(this DependencyObject element) where T : DependencyObject
    {
        var parent = System.Windows.Media.VisualTreeHelper.GetParent(element);
        while (parent is not null and not T)
            parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
        return parent as T;
    }
}
