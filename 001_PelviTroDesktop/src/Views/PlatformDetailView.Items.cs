using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PelviTro.Desktop.Views;

/// <summary>The tenant detail page (built in code) and the item templates of its lists.</summary>
public partial class PlatformDetailView
{
    public PlatformDetailView() => InitializeLayout();

    /// <summary>
    /// Shared text for list items: it wraps and is centred vertically. The size is a static
    /// resource; the brush is dynamic so theme changes reach it.
    /// </summary>
    private static TextBlock ItemText(string path, string brushKey, string sizeKey = "Font.Size.N12_5")
    {
        var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        BindPath(text, TextBlock.TextProperty, path);
        SetStatic(text, TextBlock.FontSizeProperty, sizeKey);
        SetDynamic(text, TextBlock.ForegroundProperty, brushKey);
        return text;
    }

    /// <summary>
    /// The items of this list are plain strings, so "." binds the item itself.
    /// </summary>
    private Control BuildClinicNameItem() => ItemText(".", "Brush.Ink");

    /// <summary>A clinic with its two one-time secrets: activation code and temporary admin password.</summary>
    private Control BuildClinicLicenseItem()
    {
        var item = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 0, 8) };
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = ItemText("Name", "Brush.Ink");
        name.FontWeight = FontWeight.SemiBold;
        row.Children.Add(name);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        Grid.SetColumn(actions, 1);
        actions.Children.Add(ActionButton("ghost", "Pdt.issueCode", "IssueCodeCommand"));
        actions.Children.Add(ActionButton("ghost", "Pdt.resetPw", "ResetPasswordCommand"));
        row.Children.Add(actions);
        item.Children.Add(row);
        // Each secret row shows only while its Has… flag is true, so an empty value never takes
        // space.
        item.Children.Add(Secret("Pdt.activationCode", "ActivationCode", "HasActivationCode"));
        item.Children.Add(Secret("Pdt.tempPw", "TempPassword", "HasTempPassword"));
        return item;
    }

    /// <summary>
    /// One row holds the label, the value, and a shown-once hint. The value is selectable so it can
    /// be copied. The whole row hides through visiblePath.
    /// </summary>
    private static StackPanel Secret(string labelKey, string valuePath, string visiblePath)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        BindPath(panel, Visual.IsVisibleProperty, visiblePath);
        panel.Children.Add(FieldLabel(labelKey));
        var value = new SelectableTextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        BindPath(value, TextBlock.TextProperty, valuePath);
        SetStatic(value, TextBlock.FontFamilyProperty, "Font.Mono");
        SetDynamic(value, TextBlock.ForegroundProperty, "Brush.TealDeep");
        panel.Children.Add(value);
        var hint = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        SetText(hint, TextBlock.TextProperty, "Pdt.shownOnce");
        SetStatic(hint, TextBlock.FontSizeProperty, "Font.Size.N11_5");
        SetDynamic(hint, TextBlock.ForegroundProperty, "Brush.Muted");
        panel.Children.Add(hint);
        return panel;
    }

    /// <summary>A plan to pick; the current plan is disabled, the picked one is bold.</summary>
    private Control BuildPlanOptionItem()
    {
        var button = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6) };
        button.Classes.Add("ghost");
        // Each item's DataContext is a plan, so the command is found on the page's DataContext
        // through the ancestor view. The plan itself is the command parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.PickPlanCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(PlatformDetailView) },
        });
        BindPath(button, Button.CommandParameterProperty, ".");
        // The button is disabled when the plan's IsSelectable is false.
        BindPath(button, InputElement.IsEnabledProperty, "IsSelectable");
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = ItemText("DisplayName", "Brush.Ink");
        name.Bind(TextBlock.FontWeightProperty, new Binding("IsChosen")
        {
            Converter = new Avalonia.Data.Converters.FuncValueConverter<bool, FontWeight>(c => c ? FontWeight.Bold : FontWeight.Normal),
        });
        row.Children.Add(name);
        var price = ItemText("PriceText", "Brush.TealDeep");
        Grid.SetColumn(price, 1);
        row.Children.Add(price);
        button.Content = row;
        return button;
    }

    private Control BuildSubscriptionItem()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,Auto"), Margin = new Thickness(0, 0, 0, 4) };
        row.Children.Add(ItemText("PlanName", "Brush.Ink"));
        var window = ItemText("WindowText", "Brush.Muted");
        Grid.SetColumn(window, 1);
        row.Children.Add(window);
        var price = ItemText("PriceText", "Brush.Ink");
        Grid.SetColumn(price, 2);
        row.Children.Add(price);
        return row;
    }

    /// <summary>Checked = enabled; a click asks the page to flip the module platform-side.</summary>
    private Control BuildModuleItem()
    {
        var check = new CheckBox();
        // The binding is one-way, so a click never writes Enabled directly. The state changes only
        // through ToggleCommand and the item's Enabled value.
        check.Bind(ToggleButton.IsCheckedProperty, new Binding("Enabled") { Mode = BindingMode.OneWay });
        BindPath(check, ContentControl.ContentProperty, "Name");
        // CheckBox derives from Button, so Button.CommandProperty applies here.
        BindPath(check, Button.CommandProperty, "ToggleCommand");
        return check;
    }

    private Control BuildAuditItem()
    {
        // A fixed 110-wide time column; the rest holds action, actor and detail.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("110,*"), Margin = new Thickness(0, 0, 0, 6) };
        row.Children.Add(ItemText("AtText", "Brush.Muted", "Font.Size.N12"));
        var body = new StackPanel { Spacing = 2 };
        Grid.SetColumn(body, 1);
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var action = ItemText("Action", "Brush.Ink");
        action.FontWeight = FontWeight.SemiBold;
        head.Children.Add(action);
        head.Children.Add(ItemText("Actor", "Brush.Muted", "Font.Size.N12"));
        body.Children.Add(head);
        var detail = ItemText("Detail", "Brush.Muted", "Font.Size.N12");
        // The detail line collapses when HasDetail is false.
        BindPath(detail, Visual.IsVisibleProperty, "HasDetail");
        body.Children.Add(detail);
        row.Children.Add(body);
        return row;
    }
}
