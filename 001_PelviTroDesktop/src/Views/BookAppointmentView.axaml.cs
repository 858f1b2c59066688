/*
 * Builds the appointment-booking screen entirely in code, as a scrolling card with a left column
 * for patient, procedure, reason and possible duplicates, a right column for date, time, duration,
 * provider, suggested slots, location and warnings, and a row of save and cancel buttons. Every
 * text, list, selection, visibility flag and command is a path binding against the DataContext, so
 * the view keeps no state of its own and the view model decides which panels show. Styles are
 * added before the tree is built. The helpers at the bottom resolve brushes either live through
 * resource observables or once at build time from the application.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PelviTro.Desktop.Localization;
using PelviTro.Desktop.ViewModels;
using PelviTro.Shared.Contracts;

namespace PelviTro.Desktop.Views;

public partial class BookAppointmentView : UserControl
{
    /// <summary>
    /// One immutable brush shared by every button, combo box and text box that needs its background
    /// cleared; since it is immutable, a single instance can be reused across controls and styles.
    /// </summary>
    private static readonly IBrush TransparentBrush = new ImmutableSolidColorBrush(0x00FFFFFFu);

    /// <summary>
    /// The whole tree is created at construction, before any DataContext exists; the path bindings
    /// stay unresolved until the host assigns the view model, so the order of construction and
    /// DataContext assignment does not matter.
    /// </summary>
    public BookAppointmentView() => BuildView(NoServices.Instance, this);

    /// <summary>The tree is built in code; the markup extensions used here ask nothing of the provider.</summary>
    private sealed class NoServices : IServiceProvider
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every view.
        /// </summary>
        public static readonly NoServices Instance = new();
        public object? GetService(Type serviceType) => null;
    }

    /// <summary>
    /// The service provider is used only to resolve the two stepper buttons' automation names.
    /// Styles are attached first, then the scroll viewer and its stack are built top to bottom.
    /// </summary>
    private static void BuildView(IServiceProvider serviceProvider, BookAppointmentView view)
    {
        AddStyles(view);

        var screen = new StackPanel { Spacing = 14, HorizontalAlignment = HorizontalAlignment.Stretch };
        // A static lookup happens once here; if the key is missing the margin keeps its default
        // rather than failing.
        SetStaticResource(screen, Layoutable.MarginProperty, "Pad.Screen");
        view.Content = new ScrollViewer { Content = screen };

        var title = new TextBlock { FontWeight = FontWeight.SemiBold, LetterSpacing = -0.4 };
        BindPath(title, TextBlock.TextProperty, "Title");
        SetStaticResource(title, TextBlock.FontFamilyProperty, "Font.Display");
        SetStaticResource(title, TextBlock.FontSizeProperty, "Font.Size.N21");
        // Bound through the resource observable, so the title's colour follows later changes to
        // "Brush.Ink" instead of keeping the value found at build time.
        BindResource(title, TextBlock.ForegroundProperty, "Brush.Ink");
        screen.Children.Add(title);

        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
        };
        BindResource(card, Border.BackgroundProperty, "Brush.Surface");
        BindResource(card, Border.BorderBrushProperty, "Brush.Line");
        SetStaticResource(card, Border.BoxShadowProperty, "Shadow.Sm");
        screen.Children.Add(card);

        var cardBody = new StackPanel { Spacing = 16 };
        card.Child = cardBody;

        // Two equal star columns with a fixed 24-unit gutter between them; the left column places
        // itself in column 0 and the right in column 2, leaving column 1 empty.
        var columns = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*") };
        columns.Children.Add(BuildLeftColumn());
        columns.Children.Add(BuildRightColumn(serviceProvider));
        cardBody.Children.Add(columns);

        cardBody.Children.Add(BuildActions());
    }

    private static void AddStyles(BookAppointmentView view)
    {
        // Applies to every TextBlock with class "fl", which FieldLabel adds; its 5-unit bottom
        // margin is the only gap between a label and its field when LabeledField is called with
        // the default spacing of 0.
        view.Styles.Add(new Style(x => x.OfType<TextBlock>().Class("fl"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Muted")),
                new Setter(TextBlock.LetterSpacingProperty, 0.2),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 5)),
            },
        });

        // Applies to the Border that Field wraps around each input, so the frame, corner radius
        // and padding come from here rather than from the input control.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("field"))
        {
            Setters =
            {
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("Brush.Surface")),
                new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("Brush.Line2")),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Border.CornerRadiusProperty, new CornerRadius(8)),
                new Setter(Border.PaddingProperty, new Thickness(11, 8)),
            },
        });

        // Strips the border, background and padding from any TextBox inside a "field" border so
        // only the outer Border draws the frame; combo boxes are not matched by this selector,
        // which is why BoundComboBox clears its own border and background.
        view.Styles.Add(new Style(x => x.OfType<Border>().Class("field").Descendant().OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TextBox.BorderThicknessProperty, new Thickness(0)),
                new Setter(TextBox.BackgroundProperty, TransparentBrush),
                new Setter(TextBox.PaddingProperty, new Thickness(0)),
                new Setter(TextBox.FontSizeProperty, 13d),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            },
        });
    }

    /// <summary>
    /// Marks itself as column 0 of the parent grid; the children are stacked in display order.
    /// </summary>
    private static StackPanel BuildLeftColumn()
    {
        var column = new StackPanel { Spacing = 14 };
        Grid.SetColumn(column, 0);

        column.Children.Add(BuildPatientSection());
        column.Children.Add(LabeledField("ProcedureLabel",
            BoundComboBox("ProcedureOptions", "SelectedProcedure",
                new FuncDataTemplate<ProcedureOption>((_, _) => BuildProcedureItem()))));
        column.Children.Add(LabeledField("ReasonLabel", BoundTextBox("Reason")));
        column.Children.Add(BuildPossibleDuplicatesSection());

        return column;
    }

    /// <summary>
    /// Holds three panels, the selected-patient chip, the search picker and the new-patient form,
    /// shown by HasSelection, ShowSearch and IsNewPatient respectively; the view does not keep them
    /// mutually exclusive, so that rule rests entirely on those view-model flags.
    /// </summary>
    private static StackPanel BuildPatientSection()
    {
        var section = new StackPanel { Spacing = 6 };
        section.Children.Add(FieldLabel("PatientLabel"));

        var selected = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(11, 8),
        };
        // The chip appears only while the view model reports a selection; its change button runs
        // ClearSelectionCommand.
        BindPath(selected, Visual.IsVisibleProperty, "HasSelection");
        BindResource(selected, Border.BackgroundProperty, "Brush.TealTint");
        BindResource(selected, Border.BorderBrushProperty, "Brush.TealTintBorder");

        var selectedGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        selected.Child = selectedGrid;

        var selectedName = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        BindPath(selectedName, TextBlock.TextProperty, "SelectedName");
        SetStaticResource(selectedName, TextBlock.FontSizeProperty, "Font.Size.N13");
        BindResource(selectedName, TextBlock.ForegroundProperty, "Brush.TealDeep");
        selectedGrid.Children.Add(selectedName);

        var changePatient = new Button
        {
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(6, 2),
        };
        Grid.SetColumn(changePatient, 1);
        BindPath(changePatient, ContentControl.ContentProperty, "ChangeLabel");
        BindPath(changePatient, Button.CommandProperty, "ClearSelectionCommand");
        SetStaticResource(changePatient, Button.FontSizeProperty, "Font.Size.N12");
        BindResource(changePatient, Button.ForegroundProperty, "Brush.TealDeep");
        selectedGrid.Children.Add(changePatient);

        section.Children.Add(selected);

        var picker = new StackPanel { Spacing = 6 };
        BindPath(picker, Visual.IsVisibleProperty, "ShowSearch");

        // The query is two-way bound, so each edit is written back to PatientQuery, and the view
        // model is expected to refresh Results from it.
        var search = BoundTextBox("PatientQuery");
        BindPath(search, TextBox.PlaceholderTextProperty, "SearchPlaceholder");
        picker.Children.Add(Field(search));

        // Each PatientListItem in Results becomes a row button that runs PickPatientCommand on the
        // view model with that item as the parameter.
        var hits = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PatientListItem>((_, _) => BuildPatientSearchHitItem()),
        };
        BindPath(hits, ItemsControl.ItemsSourceProperty, "Results");
        picker.Children.Add(hits);

        var emptyHint = new TextBlock { Margin = new Thickness(2, 2, 0, 0) };
        // Visibility and text of the empty hint both come from the view model; the view does not
        // inspect Results to decide whether it is empty.
        BindPath(emptyHint, Visual.IsVisibleProperty, "IsPickerEmpty");
        BindPath(emptyHint, TextBlock.TextProperty, "PickEmptyLabel");
        SetStaticResource(emptyHint, TextBlock.FontSizeProperty, "Font.Size.N12");
        BindResource(emptyHint, TextBlock.ForegroundProperty, "Brush.Muted2");
        picker.Children.Add(emptyHint);

        var newPatient = LinkButton("NewPatientLabel", "StartNewPatientCommand", "Brush.TealDeep", new Thickness(2, 4));
        // LinkButton leaves the font weight at its default, so it is raised here for this one link
        // only.
        newPatient.FontWeight = FontWeight.SemiBold;
        picker.Children.Add(newPatient);

        section.Children.Add(picker);

        var form = new StackPanel { Spacing = 8 };
        BindPath(form, Visual.IsVisibleProperty, "IsNewPatient");

        // First and last name share a row with a 10-unit gutter in column 1; the form's fields
        // pass a spacing of 4, unlike the other columns' fields, which pass none.
        var names = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        var firstName = LabeledField("FirstNameLabel", BoundTextBox("NewFirstName"), 4);
        Grid.SetColumn(firstName, 0);
        names.Children.Add(firstName);
        var lastName = LabeledField("LastNameLabel", BoundTextBox("NewLastName"), 4);
        Grid.SetColumn(lastName, 2);
        names.Children.Add(lastName);
        form.Children.Add(names);

        form.Children.Add(LabeledField("PhoneLabel", BoundTextBox("NewPhone"), 4));
        form.Children.Add(LinkButton("BackToSearchLabel", "BackToSearchCommand", "Brush.Muted", new Thickness(2)));

        section.Children.Add(form);
        return section;
    }

    /// <summary>
    /// The whole section, header included, is hidden unless HasDuplicateMatches is true.
    /// </summary>
    private static StackPanel BuildPossibleDuplicatesSection()
    {
        var section = new StackPanel { Spacing = 6 };
        BindPath(section, Visual.IsVisibleProperty, "HasDuplicateMatches");

        var header = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindPath(header, TextBlock.TextProperty, "DuplicateTitle");
        SetStaticResource(header, TextBlock.FontSizeProperty, "Font.Size.N12_5");
        BindResource(header, TextBlock.ForegroundProperty, "Brush.Danger");
        section.Children.Add(header);

        // Each matching PatientListItem shows its full name and a button that passes that item to
        // UseExistingPatientCommand.
        var list = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<PatientListItem>((_, _) => BuildPossibleDuplicateItem()),
        };
        BindPath(list, ItemsControl.ItemsSourceProperty, "DuplicateMatches");
        section.Children.Add(list);

        return section;
    }

    /// <summary>
    /// Marks itself as column 2, the right side of the gutter set up in BuildView.
    /// </summary>
    private static StackPanel BuildRightColumn(IServiceProvider serviceProvider)
    {
        var column = new StackPanel { Spacing = 14 };
        Grid.SetColumn(column, 2);

        var dateTime = new Grid { ColumnDefinitions = new ColumnDefinitions("*,14,*") };

        var dateBox = BoundTextBox("Date");
        // The format string is only a placeholder hint; the box is free text two-way bound to
        // Date, so any parsing or validation happens in the view model.
        dateBox.PlaceholderText = "yyyy-MM-dd";
        SetStaticResource(dateBox, TextBox.FontFamilyProperty, "Font.Mono");
        var date = LabeledField("DateLabel", dateBox);
        Grid.SetColumn(date, 0);
        dateTime.Children.Add(date);

        var timeBox = BoundTextBox("Time");
        // As with the date, the placeholder only suggests a format; Time receives whatever is
        // typed.
        timeBox.PlaceholderText = "HH:mm";
        SetStaticResource(timeBox, TextBox.FontFamilyProperty, "Font.Mono");
        var time = LabeledField("TimeLabel", timeBox);
        Grid.SetColumn(time, 2);
        dateTime.Children.Add(time);

        column.Children.Add(dateTime);
        column.Children.Add(BuildDurationSection(serviceProvider));
        column.Children.Add(LabeledField("ProviderLabel",
            BoundComboBox("ProviderOptions", "SelectedProvider",
                new FuncDataTemplate<ProviderOption>((_, _) => BuildProviderItem()))));
        column.Children.Add(BuildSuggestedTimesSection());

        var location = LabeledField("LocationLabel",
            BoundComboBox("LocationOptions", "SelectedLocation",
                new FuncDataTemplate<LocationItem>((_, _) => BuildLocationItem())));
        // The whole labelled combo box, label included, is shown or hidden by ShowLocationPicker.
        BindPath(location, Visual.IsVisibleProperty, "ShowLocationPicker");
        column.Children.Add(location);

        var validation = new TextBlock();
        // Shown only while IsOutsideHours is true; its text comes from OutsideHoursLabel.
        BindPath(validation, TextBlock.TextProperty, "OutsideHoursLabel");
        SetStaticResource(validation, TextBlock.FontSizeProperty, "Font.Size.N12");
        BindResource(validation, TextBlock.ForegroundProperty, "Brush.Danger");
        BindPath(validation, Visual.IsVisibleProperty, "IsOutsideHours");
        column.Children.Add(validation);

        // Wrapping is enabled because the conflict message can be longer than the column is wide,
        // unlike the single-line hours label above.
        var conflict = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        BindPath(conflict, TextBlock.TextProperty, "ConflictWarning");
        SetStaticResource(conflict, TextBlock.FontSizeProperty, "Font.Size.N12_5");
        BindResource(conflict, TextBlock.ForegroundProperty, "Brush.Danger");
        BindPath(conflict, Visual.IsVisibleProperty, "HasConflictWarning");
        column.Children.Add(conflict);

        return column;
    }

    /// <summary>
    /// The stepper is a three-column grid, with the buttons sized to their content on both sides
    /// and the text box filling the middle; ColumnSpacing gives an 8-unit gap between them.
    /// </summary>
    private static StackPanel BuildDurationSection(IServiceProvider serviceProvider)
    {
        var section = new StackPanel();
        section.Children.Add(FieldLabel("DurationLabel"));

        var stepper = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };

        // The automation name comes from a TrExtension with the view's service provider; whatever
        // ProvideValue returns is handed to SetValueOrBinding, so it may be either a plain value
        // or a binding.
        var decrease = StepperButton("–", "DecreaseDurationCommand",
            new TrExtension("A11y.durationDecrease").ProvideValue(serviceProvider));
        Grid.SetColumn(decrease, 0);
        stepper.Children.Add(decrease);

        // Duration is free text two-way bound like the date and time boxes; the buttons change it
        // only through their commands on the view model.
        var durationBox = BoundTextBox("Duration");
        SetStaticResource(durationBox, TextBox.FontFamilyProperty, "Font.Mono");
        durationBox.TextAlignment = TextAlignment.Center;
        var durationField = Field(durationBox);
        Grid.SetColumn(durationField, 1);
        stepper.Children.Add(durationField);

        var increase = StepperButton("+", "IncreaseDurationCommand",
            new TrExtension("A11y.durationIncrease").ProvideValue(serviceProvider));
        Grid.SetColumn(increase, 2);
        stepper.Children.Add(increase);

        section.Children.Add(stepper);
        return section;
    }

    private static StackPanel BuildSuggestedTimesSection()
    {
        var section = new StackPanel { Spacing = 6 };

        var label = FieldLabel("FreeSlotsLabel");
        // The label and the slot list share the HasFreeSlots flag, while the no-slots message has
        // its own flag, ShowNoFreeSlots, so the view model can hide all three at once.
        BindPath(label, Visual.IsVisibleProperty, "HasFreeSlots");
        section.Children.Add(label);

        // The items are plain strings laid out in a wrap panel, so the slot buttons flow onto new
        // lines when the column is narrow.
        var times = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel>(BuildSuggestedTimesPanel),
            ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildSuggestedTimeItem()),
        };
        BindPath(times, ItemsControl.ItemsSourceProperty, "FreeSlots");
        BindPath(times, Visual.IsVisibleProperty, "HasFreeSlots");
        section.Children.Add(times);

        var none = new TextBlock();
        BindPath(none, Visual.IsVisibleProperty, "ShowNoFreeSlots");
        BindPath(none, TextBlock.TextProperty, "NoFreeSlotsLabel");
        SetStaticResource(none, TextBlock.FontSizeProperty, "Font.Size.N12");
        BindResource(none, TextBlock.ForegroundProperty, "Brush.Muted2");
        section.Children.Add(none);

        return section;
    }

    private static StackPanel BuildActions()
    {
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Margin = new Thickness(0, 2, 0, 0),
        };

        // The foreground is a fixed brush, not a resource, so it does not follow resource changes,
        // while the background is read once from "Gradient.Primary".
        var save = new Button
        {
            Padding = new Thickness(16, 9),
            CornerRadius = new CornerRadius(9),
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFFu),
            BorderThickness = new Thickness(0),
        };
        BindPath(save, ContentControl.ContentProperty, "SaveLabel");
        BindPath(save, Button.CommandProperty, "SaveCommand");
        // IsEnabled is bound to CanSave as well as the command, so the button is enabled only when
        // CanSave allows it.
        BindPath(save, Button.IsEnabledProperty, "CanSave");
        SetStaticResource(save, Button.BackgroundProperty, "Gradient.Primary");
        actions.Children.Add(save);

        var cancel = new Button
        {
            Padding = new Thickness(16, 9),
            CornerRadius = new CornerRadius(9),
            FontWeight = FontWeight.SemiBold,
            BorderThickness = new Thickness(1),
        };
        BindPath(cancel, ContentControl.ContentProperty, "CancelLabel");
        BindPath(cancel, Button.CommandProperty, "CancelCommand");
        BindResource(cancel, Button.BackgroundProperty, "Brush.Surface");
        BindResource(cancel, Button.BorderBrushProperty, "Brush.Line2");
        BindResource(cancel, Button.ForegroundProperty, "Brush.Muted");
        actions.Children.Add(cancel);

        return actions;
    }

    /// <summary>
    /// Shared item template for procedures, providers and locations; each option type must expose a
    /// Name property for the path binding to find.
    /// </summary>
    private static TextBlock NameItem()
    {
        var text = new TextBlock();
        BindPath(text, TextBlock.TextProperty, "Name");
        return text;
    }

    private static Control BuildProcedureItem() => NameItem();
    private static Control BuildProviderItem() => NameItem();
    private static Control BuildLocationItem() => NameItem();

    /// <summary>A row button whose command lives on the view model (the list's DataContext), with the item as parameter.</summary>
    private static Button RowButton(string commandPath)
    {
        var button = new Button
        {
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(6, 4),
        };
        // Inside an item template the DataContext is the row's item, so the command is read from
        // the nearest ancestor ItemsControl's DataContext, the view model. The "DataContext."
        // prefix is what moves the lookup onto that object.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandPath)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        // The "." path binds to the row's own DataContext, so the clicked item itself is the
        // command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding("."));
        return button;
    }

    private static Control BuildPatientSearchHitItem()
    {
        // The row shows the full name in semibold, followed by a muted phone number, all inside a
        // single clickable button.
        var button = RowButton("PickPatientCommand");
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        BindPath(name, TextBlock.TextProperty, "FullName");
        line.Children.Add(name);
        var phone = new TextBlock();
        BindPath(phone, TextBlock.TextProperty, "Phone");
        BindResource(phone, TextBlock.ForegroundProperty, "Brush.Muted");
        line.Children.Add(phone);
        button.Content = line;
        return button;
    }

    private static Control BuildPossibleDuplicateItem()
    {
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var name = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        BindPath(name, TextBlock.TextProperty, "FullName");
        row.Children.Add(name);
        var use = RowButton("UseExistingPatientCommand");
        // The label is read from the same ancestor as the command, so every row shows the same
        // view-model text rather than a property of the item.
        use.Bind(ContentControl.ContentProperty, new Binding("DataContext.UseExistingLabel")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        BindResource(use, Button.ForegroundProperty, "Brush.TealDeep");
        Grid.SetColumn(use, 1);
        row.Children.Add(use);
        return row;
    }

    private static Panel BuildSuggestedTimesPanel() => new WrapPanel();

    private static Control BuildSuggestedTimeItem()
    {
        var button = RowButton("PickSlotCommand");
        // Overrides RowButton's stretch so each slot button fits its text inside the wrap panel;
        // the right and bottom margins leave gaps between wrapped buttons.
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0, 0, 6, 6);
        button.BorderThickness = new Thickness(1);
        BindResource(button, Button.BorderBrushProperty, "Brush.Line2");
        // The item is the slot string itself, so "." shows it as the button text and also serves
        // as the PickSlotCommand parameter.
        BindPath(button, ContentControl.ContentProperty, ".");
        SetStaticResource(button, Button.FontFamilyProperty, "Font.Mono");
        return button;
    }

    private static TextBlock FieldLabel(string textPath)
    {
        var label = new TextBlock();
        label.Classes.Add("fl");
        BindPath(label, TextBlock.TextProperty, textPath);
        return label;
    }

    /// <summary>
    /// Wraps an input in a Border with class "field", which the styles turn into the framed input
    /// look.
    /// </summary>
    private static Border Field(Control child)
    {
        var border = new Border { Child = child };
        border.Classes.Add("field");
        return border;
    }

    /// <summary>
    /// Labels and inputs are both bound by path, so labelPath names a view-model property holding
    /// the label text, not the text itself.
    /// </summary>
    private static StackPanel LabeledField(string labelPath, Control input, double spacing = 0)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.Add(FieldLabel(labelPath));
        panel.Children.Add(Field(input));
        return panel;
    }

    private static TextBox BoundTextBox(string textPath)
    {
        var textBox = new TextBox();
        // Two-way so user edits flow back into the view-model property named by textPath.
        textBox.Bind(TextBox.TextProperty, new Binding(textPath) { Mode = BindingMode.TwoWay });
        return textBox;
    }

    private static ComboBox BoundComboBox(string itemsPath, string selectedPath, IDataTemplate itemTemplate)
    {
        var comboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Background = TransparentBrush,
            ItemTemplate = itemTemplate,
        };
        BindPath(comboBox, ItemsControl.ItemsSourceProperty, itemsPath);
        // Two-way so choosing an entry updates the view model, and setting the property in the
        // view model moves the selection.
        comboBox.Bind(ComboBox.SelectedItemProperty, new Binding(selectedPath) { Mode = BindingMode.TwoWay });
        return comboBox;
    }

    private static Button LinkButton(string contentPath, string commandPath, string foregroundKey, Thickness padding)
    {
        var button = new Button
        {
            Background = TransparentBrush,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = padding,
        };
        BindPath(button, ContentControl.ContentProperty, contentPath);
        BindPath(button, Button.CommandProperty, commandPath);
        BindResource(button, Button.ForegroundProperty, foregroundKey);
        SetStaticResource(button, Button.FontSizeProperty, "Font.Size.N12_5");
        return button;
    }

    /// <summary>
    /// The visible content is a fixed glyph, so screen readers rely on the automation name for a
    /// readable label.
    /// </summary>
    private static Button StepperButton(string content, string commandPath, object? automationName)
    {
        var button = new Button
        {
            Content = content,
            Width = 38,
            Padding = new Thickness(0, 8),
            CornerRadius = new CornerRadius(8),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
        };
        BindPath(button, Button.CommandProperty, commandPath);
        SetValueOrBinding(button, AutomationProperties.NameProperty, automationName);
        BindResource(button, Button.BackgroundProperty, "Brush.Surface");
        BindResource(button, Button.BorderBrushProperty, "Brush.Line2");
        return button;
    }

    /// <summary>
    /// Binds to the named path on the target's DataContext, with the property's default binding
    /// mode.
    /// </summary>
    private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path) =>
        target.Bind(property, new Binding(path));

    /// <summary>
    /// The observable looks the key up from the control's place in the tree and pushes a new value
    /// whenever that resource changes.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string key) =>
        target.Bind(property, target.GetResourceObservable(key));

    private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
    {
        // Looks the key up once at the application level; with no current application or no such
        // key, the property is left untouched, with no error and no later update.
        if (Avalonia.Application.Current is { } application && application.TryFindResource(key, out var value))
            SetValueOrBinding(target, property, value);
    }

    private static void SetValueOrBinding(AvaloniaObject target, AvaloniaProperty property, object? value)
    {
        // A resource or extension may yield a binding rather than a value; bindings are attached,
        // and anything else, including null, is set directly.
        if (value is BindingBase binding)
            target.Bind(property, binding);
        else
            target.SetValue(property, value);
    }
}
