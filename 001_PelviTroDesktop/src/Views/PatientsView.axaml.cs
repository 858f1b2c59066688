/*
 * Builds the patient list screen in code: InitializeComponent registers local styles, then stacks
 * a header, a search box, two hint lines, a merge panel, a merge message and a table inside one
 * ScrollViewer. Every changing part is a binding by property name, resolved against the
 * DataContext, so texts, visibility flags, selections and commands all come from the view model.
 * Patient rows are built by a template as a six-column grid whose widths match the header grid,
 * and clicking a row calls Open with that row's Id. Dynamic resources follow later resource
 * changes, while static ones are read once when a control is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop.Views
{
	public partial class PatientsView : UserControl
	{
		/// <summary>
		/// The order of Add calls is the top-to-bottom order on screen. The outer ScrollViewer
		/// scrolls the whole page, header and table together.
		/// </summary>
		private void InitializeComponent()
		{
			AddStyles();

			var root = new StackPanel
			{
				Margin = new Thickness(22, 20, 22, 40),
				Spacing = 14
			};
			root.Children.Add(BuildHeader());
			root.Children.Add(BuildSearchBox());
			root.Children.Add(BuildSearchHint());
			root.Children.Add(BuildStatusLine());
			root.Children.Add(BuildMergePanel());
			root.Children.Add(BuildMergeMessage());
			root.Children.Add(BuildTable());

			Content = new ScrollViewer { Content = root };
		}

		/// <summary>
		/// The styles go into this control's own Styles, so they reach its descendants that carry
		/// the matching classes: th, td, muted, sorth and plainlist.
		/// </summary>
		private void AddStyles()
		{
			// Used by CreateHeaderText for the columns that cannot be sorted; the sortable headers
			// are sorth buttons whose setters repeat the same size, weight and colour.
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("th"))
			{
				Setters =
				{
					new Setter(TextBlock.FontSizeProperty, 11d),
					new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Muted")),
					new Setter(TextBlock.LetterSpacingProperty, 0.5),
					new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
				}
			});

			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("td"))
			{
				Setters =
				{
					new Setter(TextBlock.FontSizeProperty, 13d),
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Ink")),
					new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
				}
			});

			// Added after the plain td style and matching both classes, so cells that also carry
			// muted, such as the patient code line, get the muted foreground.
			Styles.Add(new Style(x => x.OfType<TextBlock>().Class("td").Class("muted"))
			{
				Setters =
				{
					new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Brush.Muted"))
				}
			});

			// Strips the button chrome so a sortable header looks like plain header text, with a
			// hand cursor to show it can be clicked.
			Styles.Add(new Style(x => x.OfType<Button>().Class("sorth"))
			{
				Setters =
				{
					new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
					new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
					new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
					new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
					new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
					new Setter(TemplatedControl.FontSizeProperty, 11d),
					new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
					new Setter(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.Muted"))
				}
			});

			// The button's hover look lives on the ContentPresenter in its template, so this
			// override targets that part: the background stays transparent and the text darkens to
			// Brush.Ink.
			Styles.Add(new Style(x => x.OfType<Button>().Class("sorth").Class(":pointerover").Template().OfType<ContentPresenter>())
			{
				Setters =
				{
					new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent),
					new Setter(TextElement.ForegroundProperty, new DynamicResourceExtension("Brush.Ink"))
				}
			});

			// Removes the ListBox's own background, border and padding so the table's outer border
			// is the only frame.
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("plainlist"))
			{
				Setters =
				{
					new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
					new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0))
				}
			});

			// Zero padding, margin and minimum height leave row spacing to the row button's own
			// padding, and stretching lets the row grid fill the full width.
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("plainlist").Descendant().OfType<ListBoxItem>())
			{
				Setters =
				{
					new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
					new Setter(Layoutable.MarginProperty, new Thickness(0)),
					new Setter(Layoutable.MinHeightProperty, 0d),
					new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
					new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
				}
			});

			// Together with the next two styles, this keeps hover, selected, and
			// selected-plus-hover items transparent, so the list never shows a selection
			// highlight; each row is a button that opens the patient.
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("plainlist").Descendant().OfType<ListBoxItem>().Class(":pointerover").Template().OfType<ContentPresenter>())
			{
				Setters =
				{
					new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
				}
			});

			Styles.Add(new Style(x => x.OfType<ListBox>().Class("plainlist").Descendant().OfType<ListBoxItem>().Class(":selected").Template().OfType<ContentPresenter>())
			{
				Setters =
				{
					new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
				}
			});

			// Selected and hovered together is its own combined case, so it needs its own rule to
			// stay transparent.
			Styles.Add(new Style(x => x.OfType<ListBox>().Class("plainlist").Descendant().OfType<ListBoxItem>().Class(":selected").Class(":pointerover").Template().OfType<ContentPresenter>())
			{
				Setters =
				{
					new Setter(ContentPresenter.BackgroundProperty, Brushes.Transparent)
				}
			});
		}

		/// <summary>
		/// Title and record count sit on the left and the action buttons on the right; the "*,Auto"
		/// columns give the buttons their natural width and the title row the rest.
		/// </summary>
		private Control BuildHeader()
		{
			var title = new TextBlock();
			// The ! operator gives the property's binding key, so this indexer assignment binds
			// Text to the view model's Title instead of setting a fixed value.
			title[!TextBlock.TextProperty] = new Binding("Title");
			// If the key is not found, SetStaticResource sets nothing and the property keeps its
			// default.
			SetStaticResource(title, TextBlock.FontFamilyProperty, "Font.Display");
			SetStaticResource(title, TextBlock.FontSizeProperty, "Font.Size.N21");
			title.FontWeight = FontWeight.SemiBold;
			SetDynamicResource(title, TextBlock.ForegroundProperty, "Brush.Ink");
			title.LetterSpacing = -0.4;

			var subtitle = new TextBlock();
			subtitle[!TextBlock.TextProperty] = new Binding("RecordsText");
			SetStaticResource(subtitle, TextBlock.FontSizeProperty, "Font.Size.N12_5");
			SetDynamicResource(subtitle, TextBlock.ForegroundProperty, "Brush.Muted");
			subtitle.VerticalAlignment = VerticalAlignment.Center;
			subtitle.Margin = new Thickness(0, 0, 0, 2);

			var titleRow = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 10,
				VerticalAlignment = VerticalAlignment.Bottom,
				Children = { title, subtitle }
			};

			// Import and New patient are both shown through CanCreate, while the merge toggle
			// follows CanMerge, so edit rights and merge rights can differ.
			var importButton = CreateOutlineButton("ImportCsvCommand", "ImportLabel", "CanCreate");
			// The tooltip text is bound as well, so it changes with the view model like the button
			// label.
			importButton[!ToolTip.TipProperty] = new Binding("ImportHint");

			var mergeToggleButton = CreateOutlineButton("FindDuplicatesCommand", "DedupeLabel", "CanMerge");

			// Built inline rather than through CreateOutlineButton because it is the filled
			// primary button, with the gradient background and white text.
			var newPatientButton = new Button();
			newPatientButton[!Button.CommandProperty] = new Binding("NewPatientCommand");
			newPatientButton[!ContentControl.ContentProperty] = new Binding("NewButtonLabel");
			newPatientButton[!Visual.IsVisibleProperty] = new Binding("CanCreate");
			newPatientButton.Padding = new Thickness(14, 8, 14, 8);
			newPatientButton.CornerRadius = new CornerRadius(9);
			newPatientButton.FontWeight = FontWeight.SemiBold;
			// Gradient.Primary is read once as a static resource, so a later change to that
			// resource does not reach this button.
			SetStaticResource(newPatientButton, TemplatedControl.BackgroundProperty, "Gradient.Primary");
			newPatientButton.Foreground = Brushes.White;
			newPatientButton.BorderThickness = new Thickness(0);

			var actions = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 9,
				Children = { importButton, mergeToggleButton, newPatientButton }
			};
			// Column 1 is the Auto column, so the actions stay at the right edge.
			Grid.SetColumn(actions, 1);

			return new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,Auto"),
				VerticalAlignment = VerticalAlignment.Center,
				Children = { titleRow, actions }
			};
		}

		/// <summary>
		/// The TextBox itself is transparent and borderless; the surrounding Border draws the
		/// surface, line, corner radius and shadow.
		/// </summary>
		private Control BuildSearchBox()
		{
			var search = new TextBox();
			// Two-way, so typing goes back to Query and a reset from the view model clears
			// the box.
			search[!!TextBox.TextProperty] = new Binding("Query") { Mode = BindingMode.TwoWay };
			search[!TextBox.PlaceholderTextProperty] = new Binding("SearchPlaceholder");
			search.Background = Brushes.Transparent;
			search.BorderThickness = new Thickness(0);
			search.CornerRadius = new CornerRadius(9);
			search.Padding = new Thickness(10);
			SetStaticResource(search, TemplatedControl.FontSizeProperty, "Font.Size.N13");
			// MinHeight 0 lets the padding of 10 set the box height instead of the theme's minimum
			// height.
			search.MinHeight = 0;
			search.VerticalContentAlignment = VerticalAlignment.Center;
			SetDynamicResource(search, TemplatedControl.ForegroundProperty, "Brush.Ink");

			var border = new Border { CornerRadius = new CornerRadius(9) };
			SetDynamicResource(border, Border.BackgroundProperty, "Brush.Surface");
			SetDynamicResource(border, Border.BorderBrushProperty, "Brush.Line");
			border.BorderThickness = new Thickness(1);
			SetStaticResource(border, Border.BoxShadowProperty, "Shadow.Sm");
			border.Padding = new Thickness(4, 0, 4, 0);
			border.Child = search;
			return border;
		}

		/// <summary>
		/// Shown only while IsListCapped is true, with its text taken from ListCappedHint.
		/// </summary>
		private Control BuildSearchHint()
		{
			var hint = new TextBlock();
			hint[!TextBlock.TextProperty] = new Binding("ListCappedHint");
			hint[!Visual.IsVisibleProperty] = new Binding("IsListCapped");
			SetStaticResource(hint, TextBlock.FontSizeProperty, "Font.Size.N12");
			SetDynamicResource(hint, TextBlock.ForegroundProperty, "Brush.Muted");
			// The top margin of -4 pulls the hint toward the search box, partly cancelling the
			// root panel's spacing of 14.
			hint.Margin = new Thickness(2, -4, 0, 0);
			return hint;
		}

		private Control BuildStatusLine()
		{
			var status = new TextBlock();
			status[!TextBlock.TextProperty] = new Binding("ImportStatusLabel");
			SetStaticResource(status, TextBlock.FontSizeProperty, "Font.Size.N12");
			SetDynamicResource(status, TextBlock.ForegroundProperty, "Brush.TealDeep");
			// Hidden when ImportStatusLabel is null or empty, so an empty line takes no space in the
			// stack.
			status[!Visual.IsVisibleProperty] = new Binding("ImportStatusLabel") { Converter = StringConverters.IsNotNullOrEmpty };
			return status;
		}

		/// <summary>
		/// Both combo boxes list the same Patients collection; the chosen items go to MergeKeep and
		/// MergeDuplicate, and the button runs MergeSelectedCommand.
		/// </summary>
		private Control BuildMergePanel()
		{
			var keepLabel = CreateMergeLabel("MergeKeepLabel");
			var keepCombo = CreatePatientCombo("MergeKeep");
			// Items in the keep list show name and code, while the remove list also adds the phone
			// number.
			keepCombo.ItemTemplate = new FuncDataTemplate<PatientRowViewModel>((row, _) => BuildMergeKeepItem(row));

			var removeLabel = CreateMergeLabel("MergeDupLabel");
			var removeCombo = CreatePatientCombo("MergeDuplicate");
			removeCombo.ItemTemplate = new FuncDataTemplate<PatientRowViewModel>((row, _) => BuildMergeRemoveItem(row));

			var mergeButton = new Button();
			mergeButton[!Button.CommandProperty] = new Binding("MergeSelectedCommand");
			mergeButton[!ContentControl.ContentProperty] = new Binding("MergeLabel");
			mergeButton.Padding = new Thickness(14, 7, 14, 7);
			mergeButton.CornerRadius = new CornerRadius(9);
			mergeButton.FontWeight = FontWeight.SemiBold;
			SetStaticResource(mergeButton, TemplatedControl.FontSizeProperty, "Font.Size.N12_5");
			SetStaticResource(mergeButton, TemplatedControl.BackgroundProperty, "Gradient.Primary");
			mergeButton.Foreground = Brushes.White;
			mergeButton.BorderThickness = new Thickness(0);

			var selectors = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = 10,
				VerticalAlignment = VerticalAlignment.Center,
				Children = { keepLabel, keepCombo, removeLabel, removeCombo, mergeButton }
			};

			var panel = new Border();
			// The merge panel is only shown while IsDupesMode is true.
			panel[!Visual.IsVisibleProperty] = new Binding("IsDupesMode");
			panel.CornerRadius = new CornerRadius(10);
			SetDynamicResource(panel, Border.BackgroundProperty, "Brush.Surface");
			SetDynamicResource(panel, Border.BorderBrushProperty, "Brush.TealTintBorder");
			panel.BorderThickness = new Thickness(1);
			SetStaticResource(panel, Border.BoxShadowProperty, "Shadow.Sm");
			panel.Padding = new Thickness(14, 10, 14, 10);
			panel.Child = selectors;
			return panel;
		}

		/// <summary>
		/// The merge message sits under the panel rather than in it: merging the last pair ends the
		/// duplicate scan and hides the panel, while the message still has to show.
		/// </summary>
		private Control BuildMergeMessage()
		{
			var message = new TextBlock();
			message[!TextBlock.TextProperty] = new Binding("MergeStatus");
			SetStaticResource(message, TextBlock.FontSizeProperty, "Font.Size.N11_5");
			SetDynamicResource(message, TextBlock.ForegroundProperty, "Brush.TealDeep");
			// Uses the same not-null-or-empty rule as the import status line, so no blank line is
			// left after a merge message is cleared.
			message[!Visual.IsVisibleProperty] = new Binding("MergeStatus") { Converter = StringConverters.IsNotNullOrEmpty };
			return message;
		}

		/// <summary>
		/// The header grid and every row grid use the same column string "*,150,150,120,110,190"
		/// (patient, phone, national ID, last visit, balance, allergies). If one changes, the other
		/// must change too, or the columns will no longer line up.
		/// </summary>
		private Control BuildTable()
		{
			var headerGrid = new Grid
			{
				ColumnDefinitions = new ColumnDefinitions("*,150,150,120,110,190")
			};
			// The sort key strings go to SortByCommand as its parameter and must match what that
			// command expects; only name, last visit and balance are sortable.
			headerGrid.Children.Add(CreateSortHeader(0, "name", "ColPatient", "NameSortIndicator"));
			headerGrid.Children.Add(CreateHeaderText(1, "ColPhone"));
			headerGrid.Children.Add(CreateHeaderText(2, "ColNationalId"));
			headerGrid.Children.Add(CreateSortHeader(3, "lastVisit", "ColLastVisit", "LastVisitSortIndicator"));
			// Hiding the header does not remove the fixed 110 column, so the balance column keeps
			// its width in both header and rows when financial data is hidden.
			var balanceHeader = CreateSortHeader(4, "balance", "ColBalance", "BalanceSortIndicator");
			balanceHeader[!Visual.IsVisibleProperty] = new Binding("CanSeeFinancial");
			headerGrid.Children.Add(balanceHeader);
			headerGrid.Children.Add(CreateHeaderText(5, "ColAllergies"));

			var headerBorder = new Border();
			SetDynamicResource(headerBorder, Border.BackgroundProperty, "Brush.Well");
			SetDynamicResource(headerBorder, Border.BorderBrushProperty, "Brush.Line");
			headerBorder.BorderThickness = new Thickness(0, 0, 0, 1);
			headerBorder.Padding = new Thickness(16, 11, 16, 11);
			headerBorder.Child = headerGrid;

			var list = new ListBox();
			list.Classes.Add("plainlist");
			list[!ItemsControl.ItemsSourceProperty] = new Binding("Patients");
			// Inside the outer ScrollViewer the list would be offered unlimited height. MaxHeight
			// bounds it at 1000, so a longer list scrolls inside the list itself.
			list.MaxHeight = 1000;
			// With horizontal scrolling off, each row is held to the table width, so the star name
			// column absorbs the space left by the fixed columns.
			ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
			list.ItemTemplate = new FuncDataTemplate<PatientRowViewModel>((row, _) => BuildPatientRow(row));

			var emptyText = new TextBlock();
			emptyText[!TextBlock.TextProperty] = new Binding("EmptyText");
			SetStaticResource(emptyText, TextBlock.FontSizeProperty, "Font.Size.N12_5");
			SetDynamicResource(emptyText, TextBlock.ForegroundProperty, "Brush.Muted2");
			emptyText.HorizontalAlignment = HorizontalAlignment.Center;
			emptyText.TextAlignment = TextAlignment.Center;

			// Sits below the list and is shown only while IsEmpty is true, so the empty message
			// appears under the header row.
			var emptyBorder = new Border();
			emptyBorder[!Visual.IsVisibleProperty] = new Binding("IsEmpty");
			emptyBorder.Padding = new Thickness(16, 28, 16, 28);
			emptyBorder.Child = emptyText;

			var table = new Border { CornerRadius = new CornerRadius(10) };
			SetDynamicResource(table, Border.BackgroundProperty, "Brush.Surface");
			SetDynamicResource(table, Border.BorderBrushProperty, "Brush.Line");
			table.BorderThickness = new Thickness(1);
			SetStaticResource(table, Border.BoxShadowProperty, "Shadow.Sm");
			// Keeps the header and rows from drawing outside the table's border.
			table.ClipToBounds = true;
			table.Child = new StackPanel
			{
				Children = { headerBorder, list, emptyBorder }
			};
			return table;
		}

		/// <summary>
		/// The visibility path is a parameter so each caller can pick its own permission flag, such
		/// as CanCreate or CanMerge.
		/// </summary>
		private static Button CreateOutlineButton(string commandPath, string contentPath, string visiblePath)
		{
			var button = new Button();
			button[!Button.CommandProperty] = new Binding(commandPath);
			button[!ContentControl.ContentProperty] = new Binding(contentPath);
			button[!Visual.IsVisibleProperty] = new Binding(visiblePath);
			SetDynamicResource(button, TemplatedControl.BackgroundProperty, "Brush.Surface");
			SetDynamicResource(button, TemplatedControl.BorderBrushProperty, "Brush.Line");
			button.BorderThickness = new Thickness(1);
			button.CornerRadius = new CornerRadius(9);
			button.Padding = new Thickness(13, 8, 13, 8);
			SetStaticResource(button, TemplatedControl.FontSizeProperty, "Font.Size.N12_5");
			button.FontWeight = FontWeight.SemiBold;
			SetDynamicResource(button, TemplatedControl.ForegroundProperty, "Brush.Ink");
			return button;
		}

		private static TextBlock CreateMergeLabel(string textPath)
		{
			var label = new TextBlock();
			label[!TextBlock.TextProperty] = new Binding(textPath);
			SetStaticResource(label, TextBlock.FontSizeProperty, "Font.Size.N11_5");
			label.FontWeight = FontWeight.SemiBold;
			SetDynamicResource(label, TextBlock.ForegroundProperty, "Brush.Muted");
			label.VerticalAlignment = VerticalAlignment.Center;
			return label;
		}

		/// <summary>
		/// MinWidth 200 keeps an empty combo wide enough to read before anything is picked.
		/// </summary>
		private static ComboBox CreatePatientCombo(string selectedItemPath)
		{
			var combo = new ComboBox { MinWidth = 200 };
			SetStaticResource(combo, TemplatedControl.FontSizeProperty, "Font.Size.N12_5");
			combo[!ItemsControl.ItemsSourceProperty] = new Binding("Patients");
			// SelectedItem binds two-way by default in Avalonia, so a pick here writes back to the
			// view model property named by selectedItemPath.
			combo[!SelectingItemsControl.SelectedItemProperty] = new Binding(selectedItemPath);
			return combo;
		}

		/// <summary>
		/// The header shows the bound label followed by the bound indicator text for that column;
		/// the view model decides what the indicator shows.
		/// </summary>
		private static Button CreateSortHeader(int column, string sortKey, string labelPath, string indicatorPath)
		{
			var label = new TextBlock();
			label[!TextBlock.TextProperty] = new Binding(labelPath);

			var indicator = new TextBlock();
			indicator[!TextBlock.TextProperty] = new Binding(indicatorPath);

			var button = new Button();
			Grid.SetColumn(button, column);
			button.Classes.Add("sorth");
			button[!Button.CommandProperty] = new Binding("SortByCommand");
			// The parameter is a fixed string set directly, not bound; it is what SortByCommand
			// receives on each click.
			button.CommandParameter = sortKey;
			button.Content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Children = { label, indicator }
			};
			return button;
		}

		private static TextBlock CreateHeaderText(int column, string textPath)
		{
			var text = new TextBlock();
			Grid.SetColumn(text, column);
			text.Classes.Add("th");
			text[!TextBlock.TextProperty] = new Binding(textPath);
			return text;
		}

		/// <summary>
		/// A DynamicResourceExtension stays linked to its key, so the value follows later resource
		/// changes, such as a theme switch.
		/// </summary>
		private static void SetDynamicResource(AvaloniaObject target, AvaloniaProperty property, string key)
		{
			target[!property] = new DynamicResourceExtension(key);
		}

		private static void SetStaticResource(AvaloniaObject target, AvaloniaProperty property, string key)
		{
			// The lookup happens once, when the control is built. If there is no current
			// Application or the key is not found, nothing is set and the property keeps its
			// default or styled value.
			if (global::Avalonia.Application.Current is { } app && app.TryFindResource(key, out var value))
			{
				target.SetValue(property, value);
			}
		}

		/// <summary>The list screen; its DataContext is a PatientsViewModel.</summary>
		public PatientsView() => InitializeComponent();

		/// <summary>
		/// One patient row in the header's six columns; a click opens the patient. The template is also
		/// called with no row while the list recycles its containers.
		/// </summary>
		private Control BuildPatientRow(PatientRowViewModel? row)
		{
			// Returning an empty Panel means the template always hands back a control, even when
			// there is no row.
			if (row is null) return new Panel();
			// This column string must match the header grid's string in BuildTable.
			var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,150,150,120,110,190") };
			var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			name.Children.Add(new TextBlock { Text = row.FullName, Classes = { "td" }, FontWeight = FontWeight.SemiBold });
			// The code line carries both td and muted, so it takes the muted colour, and its local
			// FontSize of 11 overrides the style's 13.
			name.Children.Add(new TextBlock { Text = row.Code, Classes = { "td", "muted" }, FontSize = 11 });
			grid.Children.Add(name);
			// Phone and Allergies may be null and are shown as empty text; the three display
			// strings are used as given.
			AddCell(grid, 1, row.Phone ?? "");
			AddCell(grid, 2, row.NationalIdDisplay);
			AddCell(grid, 3, row.LastVisitDisplay);
			var balance = AddCell(grid, 4, row.BalanceDisplay);
			// Hidden per row by ShowBalance; the fixed column still holds its 110 width, so the
			// allergies column does not shift.
			balance.IsVisible = row.ShowBalance;
			// Only balances owed switch to Brush.Danger; the local resource binding takes priority
			// over the td style's foreground.
			if (row.BalanceOwed) SetDynamicResource(balance, TextBlock.ForegroundProperty, "Brush.Danger");
			// The allergies column is fixed at 190, so longer text is cut off with an ellipsis
			// rather than wrapped.
			AddCell(grid, 5, row.Allergies ?? "").TextTrimming = TextTrimming.CharacterEllipsis;

			// The whole row is one button, so a click anywhere in it opens the patient; the bottom
			// border alone draws the line between rows.
			var button = new Button
			{
				Content = grid,
				Background = Brushes.Transparent,
				BorderThickness = new Thickness(0, 0, 0, 1),
				Padding = new Thickness(16, 10, 16, 10),
				HorizontalAlignment = HorizontalAlignment.Stretch,
				HorizontalContentAlignment = HorizontalAlignment.Stretch,
				CornerRadius = new CornerRadius(0),
			};
			SetDynamicResource(button, TemplatedControl.BorderBrushProperty, "Brush.Line");
			// DataContext is this view's own, read when the click happens. If it is not a
			// PatientsViewModel, the click does nothing. The Id comes from the row captured when
			// this template ran.
			button.Click += (_, _) => (DataContext as PatientsViewModel)?.Open(row.Id);
			return button;
		}

		/// <summary>
		/// Returns the new cell so callers can hide it or change its colour or trimming afterwards.
		/// </summary>
		private static TextBlock AddCell(Grid grid, int column, string text)
		{
			var cell = new TextBlock { Text = text, Classes = { "td" } };
			Grid.SetColumn(cell, column);
			grid.Children.Add(cell);
			return cell;
		}

		/// <summary>
		/// For example, a row with FullName "A B" and Code "P1" shows "A B · P1"; with no row, the
		/// text is empty.
		/// </summary>
		private static Control BuildMergeKeepItem(PatientRowViewModel? row) =>
			new TextBlock { Text = row is null ? "" : row.FullName + " · " + row.Code };

		/// <summary>
		/// Adds the phone after a second separator; a null phone gives the text "A B · P1 · " with
		/// nothing after the last separator.
		/// </summary>
		private static Control BuildMergeRemoveItem(PatientRowViewModel? row) =>
			new TextBlock { Text = row is null ? "" : row.FullName + " · " + row.Code + " · " + (row.Phone ?? "") };
	}
}
