/*
 * Builds a detail page entirely in code: InitializeLayout registers a few local styles, then fills
 * a scroll viewer with a back row, a header (name plus status chip) and one card whose sections
 * cover facts and trial extension, clinics, clinic licences, plan change, subscription history,
 * modules, status actions, an error banner and an audit list. Every value and command comes from a
 * binding by property name against the inherited DataContext. Visible text goes through SetText
 * with localization keys. Colours follow dynamic resource keys, while font sizes, families and
 * shadows are looked up once from the application resources. The helper methods at the end are
 * shared by all the section builders.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using Path = Avalonia.Controls.Shapes.Path;

namespace PelviTro.Desktop.Views;

public partial class PlatformDetailView : UserControl
{
    /// <summary>
    /// One shared provider handed to every localization lookup in SetText; its GetService answers
    /// null for each request, so the extension is given no target or context information.
    /// </summary>
    private static readonly IServiceProvider NoServices = new EmptyServices();

    /// <summary>Builds the page styles and the scrolling detail layout.</summary>
    private void InitializeLayout()
    {
        // These styles live in this control's Styles collection, so they reach only controls
        // inside this view. They match the class names that the builders below add through
        // Classes.Add, FieldLabel and ActionButton.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fieldLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Muted")),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            },
        });
        // Each DynamicResourceExtension setter resolves its brush against the styled control, so
        // the colour follows resource changes such as a theme switch.
        Styles.Add(new Style(x => x.OfType<Button>().Class("ghost"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Surface")),
                new Setter(TemplatedControl.BorderBrushProperty, new DynamicResourceExtension("Brush.Line")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Ink")),
            },
        });
        // Unlike the other buttons, the background here comes from StaticResource. That lookup
        // runs once, when InitializeLayout builds the style, so later changes to the application
        // resource are not picked up, and with no current Application the setter holds null.
        Styles.Add(new Style(x => x.OfType<Button>().Class("primary"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, StaticResource("Gradient.Primary")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(9)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 8)),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
            },
        });
        // Same shape as the ghost style but with a filled danger brush and white text, used for
        // the suspend action.
        Styles.Add(new Style(x => x.OfType<Button>().Class("danger"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("Brush.Danger")),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 7)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
            },
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("rowopen"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            },
        });
        // Text boxes tagged wz get this tighter padding and radius; the trial-days box and the
        // suspend-reason box both use it.
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("wz"))
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 7)),
                new Setter(TemplatedControl.FontSizeProperty, 12.5),
            },
        });

        // The stack sits inside a ScrollViewer, so it is measured with unlimited height and the
        // whole page scrolls as one piece instead of squeezing the sections.
        var root = new StackPanel
        {
            Margin = new Thickness(22, 20, 22, 40),
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Assigning Content replaces whatever the control held before. Running InitializeLayout a
        // second time would add every style again and build a second, separate tree.
        Content = new ScrollViewer { Content = root };

        // The order of these three calls is the top-to-bottom order on screen.
        root.Children.Add(BuildBackRow());
        root.Children.Add(BuildHeaderRow());
        root.Children.Add(BuildCard());
    }

    private static Grid BuildBackRow()
    {
        // The empty star column takes the rest of the width, so the back button keeps its own size
        // in the Auto column.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

        var back = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(11, 6),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(back, 0);
        // The command and the label text both come from the DataContext, so the view model decides
        // where back leads and what the button says.
        BindPath(back, Button.CommandProperty, "BackCommand");
        SetDynamic(back, TemplatedControl.BackgroundProperty, "Brush.Surface");
        SetDynamic(back, TemplatedControl.BorderBrushProperty, "Brush.Line2");

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Stretch.Uniform scales the path data into the 12 by 12 box. The transparent fill leaves
        // only the 2-unit stroke visible as the chevron.
        var chevron = new Path
        {
            Width = 12,
            Height = 12,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeThickness = 2,
            Fill = Brushes.Transparent,
            Data = Geometry.Parse("M15 5l-7 7 7 7"),
        };
        SetDynamic(chevron, Shape.StrokeProperty, "Brush.Muted");
        content.Children.Add(chevron);

        var label = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindPath(label, TextBlock.TextProperty, "BackLabel");
        SetStatic(label, TextBlock.FontSizeProperty, "Font.Size.N13");
        SetDynamic(label, TextBlock.ForegroundProperty, "Brush.Muted");
        content.Children.Add(label);

        back.Content = content;
        row.Children.Add(back);
        return row;
    }

    private static Grid BuildHeaderRow()
    {
        // The title takes all remaining width in the star column, and the status chip keeps its
        // natural size on the right, with 12 units between them.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };

        var title = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            LetterSpacing = -0.4,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(title, 0);
        BindPath(title, TextBlock.TextProperty, "TenantName");
        SetStatic(title, TextBlock.FontFamilyProperty, "Font.Display");
        SetStatic(title, TextBlock.FontSizeProperty, "Font.Size.N22");
        SetDynamic(title, TextBlock.ForegroundProperty, "Brush.Ink");
        row.Children.Add(title);

        var chip = new Border
        {
            CornerRadius = new CornerRadius(20),
            Padding = new Thickness(10, 4),
            VerticalAlignment = VerticalAlignment.Center,
            BorderThickness = new Thickness(1),
        };
        Grid.SetColumn(chip, 1);
        // The chip's background, border and text colour are all bound, so the view model picks the
        // colours for each status.
        BindPath(chip, Border.BackgroundProperty, "StatusBg");
        BindPath(chip, Border.BorderBrushProperty, "StatusBorder");

        var chipText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(chipText, TextBlock.TextProperty, "StatusLabel");
        SetStatic(chipText, TextBlock.FontSizeProperty, "Font.Size.N11_5");
        BindPath(chipText, TextBlock.ForegroundProperty, "StatusFg");
        chip.Child = chipText;
        row.Children.Add(chip);

        return row;
    }

    private Border BuildCard()
    {
        // The card groups every section below. Its background and border follow the theme, and its
        // shadow is read once from the application resources.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(20, 18),
        };
        SetDynamic(card, Border.BackgroundProperty, "Brush.Surface");
        SetDynamic(card, Border.BorderBrushProperty, "Brush.Line");
        SetStatic(card, Border.BoxShadowProperty, "Shadow.Sm");

        var body = new StackPanel { Spacing = 20 };
        card.Child = body;

        // The order of these calls sets the vertical order of the sections inside the card.
        body.Children.Add(BuildFacts());
        body.Children.Add(BuildClinics());
        body.Children.Add(BuildClinicLicenses());
        body.Children.Add(BuildPlan());
        body.Children.Add(BuildHistory());
        body.Children.Add(BuildModules());
        body.Children.Add(BuildStatus());
        body.Children.Add(BuildStatusError());
        body.Children.Add(BuildAudit());

        return card;
    }

    private static StackPanel BuildFacts()
    {
        // Owner and created date always show. The trial and suspension parts below switch on and
        // off through bound visibility.
        var facts = new StackPanel { Spacing = 9 };

        facts.Children.Add(FieldRow("Pdt.owner", "OwnerName", "Brush.Ink"));
        facts.Children.Add(FieldRow("Pdt.created", "CreatedText", "Brush.Ink"));

        // The trial end row and the extend block are both tied to HasTrial, so they appear and
        // disappear together.
        var trialRow = FieldRow("Pdt.trialEnds", "TrialEndsText", "Brush.Ink");
        BindPath(trialRow, Visual.IsVisibleProperty, "HasTrial");
        facts.Children.Add(trialRow);

        var extend = new StackPanel { Spacing = 6 };
        BindPath(extend, Visual.IsVisibleProperty, "HasTrial");
        extend.Children.Add(FieldLabel("Pdt.extendTrial"));

        var extendRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // TextBox.Text binds two-way by default in Avalonia, so whatever is typed flows back into
        // ExtendDays for the extend command to read.
        var days = new TextBox { Width = 80 };
        days.Classes.Add("wz");
        BindPath(days, TextBox.TextProperty, "ExtendDays");
        SetStatic(days, TemplatedControl.FontFamilyProperty, "Font.Mono");
        SetText(days, TextBox.PlaceholderTextProperty, "Pdt.extendDays");
        extendRow.Children.Add(days);

        // The button is gated by CanExtendTrial through IsEnabled, in addition to whatever the
        // bound command itself reports.
        var extendButton = ActionButton("ghost", "Pdt.extend", "ExtendTrialCommand");
        BindPath(extendButton, InputElement.IsEnabledProperty, "CanExtendTrial");
        extendRow.Children.Add(extendButton);

        var extendMessage = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // ExtendStatus shows next to the button in the teal brush; when it is empty the row just
        // shows no message.
        BindPath(extendMessage, TextBlock.TextProperty, "ExtendStatus");
        SetStatic(extendMessage, TextBlock.FontSizeProperty, "Font.Size.N12");
        SetDynamic(extendMessage, TextBlock.ForegroundProperty, "Brush.TealDeep");
        extendRow.Children.Add(extendMessage);

        extend.Children.Add(extendRow);
        facts.Children.Add(extend);

        // The suspended timestamp and the wrapped reason text appear together only while
        // IsSuspended is true. The timestamp uses the alert foreground brush to stand out.
        var suspended = new StackPanel { Spacing = 4 };
        BindPath(suspended, Visual.IsVisibleProperty, "IsSuspended");
        suspended.Children.Add(FieldRow("Pdt.suspendedAt", "SuspendedText", "Chip.Alert.Fg"));

        var reason = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(reason, TextBlock.TextProperty, "SuspendReasonText");
        SetStatic(reason, TextBlock.FontSizeProperty, "Font.Size.N12");
        SetDynamic(reason, TextBlock.ForegroundProperty, "Brush.Muted");
        suspended.Children.Add(reason);

        facts.Children.Add(suspended);
        return facts;
    }

    private StackPanel BuildClinics()
    {
        var section = new StackPanel { Spacing = 8 };

        // The section title falls into column 0 by default, while the user count text is placed in
        // the Auto column on the right.
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(SectionTitle("Pdt.clinics"));

        var count = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(count, 1);
        BindPath(count, TextBlock.TextProperty, "UserCountText");
        SetStatic(count, TextBlock.FontSizeProperty, "Font.Size.N11_5");
        SetDynamic(count, TextBlock.ForegroundProperty, "Brush.Muted");
        header.Children.Add(count);

        section.Children.Add(header);
        // The template ignores its arguments. Each built row reads its data through bindings
        // against the item, which the items control sets as that row's DataContext, and the
        // template only matches string items.
        section.Children.Add(ItemsList("ClinicNames",
            new FuncDataTemplate<string>((_, _) => BuildClinicNameItem())));
        return section;
    }

    private StackPanel BuildClinicLicenses()
    {
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(SectionTitle("Pdt.clinicLicenses"));
        section.Children.Add(Hint("Pdt.clinicLicHint"));
        // Same per-item pattern as the clinic names list, but these rows bind against
        // TenantClinicRowViewModel items.
        section.Children.Add(ItemsList("Clinics",
            new FuncDataTemplate<TenantClinicRowViewModel>((_, _) => BuildClinicLicenseItem())));
        return section;
    }

    private StackPanel BuildPlan()
    {
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(SectionTitle("Pdt.plan"));

        // A well-coloured box showing the current plan name on the left and its price in the
        // monospace font on the right.
        var current = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 10),
        };
        SetDynamic(current, Border.BackgroundProperty, "Brush.Well");

        var currentRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var planName = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        BindPath(planName, TextBlock.TextProperty, "CurrentPlanName");
        SetStatic(planName, TextBlock.FontSizeProperty, "Font.Size.N13_5");
        SetDynamic(planName, TextBlock.ForegroundProperty, "Brush.Ink");
        currentRow.Children.Add(planName);

        var planPrice = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
        };
        Grid.SetColumn(planPrice, 1);
        BindPath(planPrice, TextBlock.TextProperty, "CurrentPriceText");
        SetStatic(planPrice, TextBlock.FontFamilyProperty, "Font.Mono");
        SetStatic(planPrice, TextBlock.FontSizeProperty, "Font.Size.N12_5");
        SetDynamic(planPrice, TextBlock.ForegroundProperty, "Brush.TealDeep");
        currentRow.Children.Add(planPrice);

        current.Child = currentRow;
        section.Children.Add(current);

        // A vertical StackPanel stretches its children across its width by default. Left alignment
        // keeps this button at its natural size.
        var change = ActionButton("ghost", "Pdt.changePlan", "TogglePlanPickerCommand");
        change.HorizontalAlignment = HorizontalAlignment.Left;
        section.Children.Add(change);

        var picker = new StackPanel { Spacing = 8 };
        // The plan picker and the pending confirmation live inside one panel. Hiding
        // ShowPlanPicker therefore also hides a pending change, whatever HasPendingPlan says.
        BindPath(picker, Visual.IsVisibleProperty, "ShowPlanPicker");
        // The available plans are listed above the pending-change box, inside the same panel.
        picker.Children.Add(ItemsList("Plans",
            new FuncDataTemplate<PlanRowViewModel>((_, _) => BuildPlanOptionItem())));

        var pending = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(12, 10),
        };
        // The confirmation box appears only while HasPendingPlan is true and holds the bound
        // ConfirmText with confirm and cancel actions.
        BindPath(pending, Visual.IsVisibleProperty, "HasPendingPlan");
        SetDynamic(pending, Border.BackgroundProperty, "Brush.Well");
        SetDynamic(pending, Border.BorderBrushProperty, "Brush.Line");

        var pendingBody = new StackPanel { Spacing = 9 };
        var pendingText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        BindPath(pendingText, TextBlock.TextProperty, "ConfirmText");
        SetStatic(pendingText, TextBlock.FontSizeProperty, "Font.Size.N12_5");
        SetDynamic(pendingText, TextBlock.ForegroundProperty, "Brush.Ink");
        pendingBody.Children.Add(pendingText);

        var pendingActions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // The primary class gives confirm the filled gradient look, and cancel uses the outlined
        // ghost style.
        pendingActions.Children.Add(ActionButton("primary", "Pdt.confirm", "ConfirmPlanChangeCommand"));
        pendingActions.Children.Add(ActionButton("ghost", "Pdt.cancel", "CancelPlanChangeCommand"));
        pendingBody.Children.Add(pendingActions);

        pending.Child = pendingBody;
        picker.Children.Add(pending);
        section.Children.Add(picker);

        return section;
    }

    private StackPanel BuildHistory()
    {
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(SectionTitle("Pdt.history"));
        // Each item is expected to be a SubscriptionRowViewModel; the template builds the same row
        // control for every item, and the row's bindings supply the values.
        section.Children.Add(ItemsList("Subscriptions",
            new FuncDataTemplate<SubscriptionRowViewModel>((_, _) => BuildSubscriptionItem())));
        return section;
    }

    private StackPanel BuildModules()
    {
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(SectionTitle("Pdt.modules"));
        section.Children.Add(Hint("Pdt.modulesHint"));
        // The hint text sits above the module rows so it reads as a heading for the list.
        section.Children.Add(ItemsList("Modules",
            new FuncDataTemplate<ModuleEntitlementRowViewModel>((_, _) => BuildModuleItem())));
        return section;
    }

    private static StackPanel BuildStatus()
    {
        var section = new StackPanel { Spacing = 10 };
        section.Children.Add(SectionTitle("Pdt.status"));

        // The reason box binds two-way to SuspendReasonInput, and its placeholder comes from a
        // localization key.
        var reason = new TextBox();
        reason.Classes.Add("wz");
        BindPath(reason, TextBox.TextProperty, "SuspendReasonInput");
        SetText(reason, TextBox.PlaceholderTextProperty, "Pdt.reasonPh");
        section.Children.Add(reason);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 9 };
        // Suspend gets the danger style; activate and churn share the ghost style. All three bind
        // to commands by name on the DataContext.
        actions.Children.Add(ActionButton("danger", "Pdt.suspend", "SuspendCommand"));
        actions.Children.Add(ActionButton("ghost", "Pdt.activate", "ActivateCommand"));
        actions.Children.Add(ActionButton("ghost", "Pdt.churn", "ChurnCommand"));
        section.Children.Add(actions);

        return section;
    }

    private static Border BuildStatusError()
    {
        var banner = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
        };
        // The banner is visible only while HasError is true. Error supplies its text.
        BindPath(banner, Visual.IsVisibleProperty, "HasError");
        // Background, border and text all use the Chip.Alert brushes so the banner matches the
        // alert chip colours.
        SetDynamic(banner, Border.BackgroundProperty, "Chip.Alert.Bg");
        SetDynamic(banner, Border.BorderBrushProperty, "Chip.Alert.Border");

        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
        BindPath(text, TextBlock.TextProperty, "Error");
        SetStatic(text, TextBlock.FontSizeProperty, "Font.Size.N12");
        SetDynamic(text, TextBlock.ForegroundProperty, "Chip.Alert.Fg");
        banner.Child = text;

        return banner;
    }

    private StackPanel BuildAudit()
    {
        var section = new StackPanel { Spacing = 8 };
        section.Children.Add(SectionTitle("Pdt.audit"));

        // The empty-state text is localized and muted and is shown only when there are no audit
        // entries.
        var empty = new TextBlock();
        SetText(empty, TextBlock.TextProperty, "Pdt.noAudit");
        SetStatic(empty, TextBlock.FontSizeProperty, "Font.Size.N12");
        SetDynamic(empty, TextBlock.ForegroundProperty, "Brush.Muted2");
        // The leading "!" in an Avalonia binding path negates the boolean, so this text shows only
        // while HasAudit is false. The list below is not hidden, so with no rows it simply renders
        // nothing.
        BindPath(empty, Visual.IsVisibleProperty, "!HasAudit");
        section.Children.Add(empty);

        section.Children.Add(ItemsList("AuditRows",
            new FuncDataTemplate<PlatformAuditRowViewModel>((_, _) => BuildAuditItem())));
        return section;
    }

    private static Grid FieldRow(string labelKey, string valuePath, string valueBrushKey)
    {
        // A fixed 120-unit label column lines up the values of every field row in the facts
        // section, whatever the label length.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("120,*") };
        row.Children.Add(FieldLabel(labelKey));

        var value = new TextBlock();
        Grid.SetColumn(value, 1);
        BindPath(value, TextBlock.TextProperty, valuePath);
        SetStatic(value, TextBlock.FontSizeProperty, "Font.Size.N13");
        // The caller passes the value colour as a resource key, so one helper serves both the
        // plain rows and the alert-coloured suspended row.
        SetDynamic(value, TextBlock.ForegroundProperty, valueBrushKey);
        row.Children.Add(value);

        return row;
    }

    /// <summary>
    /// The fieldLabel class picks up the small, semibold, muted, vertically centred style
    /// registered in InitializeLayout.
    /// </summary>
    private static TextBlock FieldLabel(string key)
    {
        var label = new TextBlock();
        label.Classes.Add("fieldLabel");
        SetText(label, TextBlock.TextProperty, key);
        return label;
    }

    private static TextBlock SectionTitle(string key)
    {
        // One shared look for every section heading: semibold text at the N13_5 size in the ink
        // brush.
        var title = new TextBlock { FontWeight = FontWeight.SemiBold };
        SetText(title, TextBlock.TextProperty, key);
        SetStatic(title, TextBlock.FontSizeProperty, "Font.Size.N13_5");
        SetDynamic(title, TextBlock.ForegroundProperty, "Brush.Ink");
        return title;
    }

    private static TextBlock Hint(string key)
    {
        // Hints wrap instead of being clipped, since they can be longer than the card is wide.
        var hint = new TextBlock { TextWrapping = TextWrapping.Wrap };
        SetText(hint, TextBlock.TextProperty, key);
        SetStatic(hint, TextBlock.FontSizeProperty, "Font.Size.N11_5");
        SetDynamic(hint, TextBlock.ForegroundProperty, "Brush.Muted");
        return hint;
    }

    private static Button ActionButton(string styleClass, string textKey, string commandPath)
    {
        // The style class picks one of the button styles from InitializeLayout. The caption comes
        // from a localization key and the command from a DataContext path.
        var button = new Button();
        button.Classes.Add(styleClass);
        SetText(button, ContentControl.ContentProperty, textKey);
        BindPath(button, Button.CommandProperty, commandPath);
        return button;
    }

    private static ItemsControl ItemsList(string itemsPath, IDataTemplate itemTemplate)
    {
        // The item template is fixed here, and ItemsSource follows the bound collection, so rows
        // appear and disappear as that collection changes.
        var list = new ItemsControl { ItemTemplate = itemTemplate };
        BindPath(list, ItemsControl.ItemsSourceProperty, itemsPath);
        return list;
    }

    /// <summary>
    /// Looks the key up once from the running Application's resources, and yields null when there
    /// is no current Application.
    /// </summary>
    private static object? StaticResource(string key) => Avalonia.Application.Current?.FindResource(key);

    /// <summary>
    /// The value is copied in at build time and never refreshed; SetDynamic is the variant that
    /// tracks changes.
    /// </summary>
    private static void SetStatic(AvaloniaObject target, AvaloniaProperty property, string key) =>
        target.SetValue(property, StaticResource(key));

    /// <summary>
    /// GetResourceObservable resolves the key from the target's own place in the tree and pushes
    /// new values when the resource changes, so these colours follow theme switches.
    /// </summary>
    private static void SetDynamic(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    /// <summary>
    /// The binding resolves the path against the target's inherited DataContext and uses the
    /// property's default binding mode.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    private static void SetText(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // The extension is asked for its value without any service context, since NoServices
        // answers null to every request.
        object value = new TrExtension(key).ProvideValue(NoServices);
        // A binding result is attached so that its later updates reach the property. Any other
        // result is assigned once as a fixed value.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}

/// <summary>
/// The file modifier limits this type to this file; it exists only to back the NoServices field.
/// </summary>
file sealed class EmptyServices : IServiceProvider
{
    public object? GetService(Type serviceType) => null;
}
