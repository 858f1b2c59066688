/*
 * Builds the patient profile header in code and places it in the HeaderHost content control once
 * the markup has loaded. One grid holds the photo frame and initials badge in its first column, a
 * stretching column with the name, household tag and code, and two auto-sized columns for the edit
 * and back buttons. Text, commands and visibility bind by path to the data context each element
 * inherits from the view. Brushes follow resource changes through observables, while font sizes
 * and the mono family are read once from application resources.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PelviTro.Desktop.ViewModels;

namespace PelviTro.Desktop.Views;

public partial class PatientProfileView : UserControl
{
    public PatientProfileView()
    {
        // InitializeComponent must run first, because it loads the markup and assigns the
        // HeaderHost field used on the next line.
        InitializeComponent();
        // The bindings made by the builder carry no explicit source, so they resolve against the
        // DataContext inherited from this view and refresh when it is replaced.
        HeaderHost.Content = HeaderBuilder.Build(this);
    }

    private partial class HeaderBuilder
    {
        /// <summary>
        /// Returns the root border; its one-pixel bottom edge draws the divider under the header.
        /// </summary>
        public static object Build(PatientProfileView context)
        {
            var root = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            BindResource(context, root, Border.BorderBrushProperty, "Brush.Line");

            // Column 0 holds the photo frame and badge, column 1 takes all remaining width for the
            // text block, and columns 2 and 3 size to the two buttons.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            root.Child = grid;

            var photoFrame = new Border
            {
                Width = 52,
                Height = 40,
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
                ClipToBounds = true,
                Background = new ImmutableSolidColorBrush(0xFF0E1416)
            };
            // With no Grid.SetColumn call, the frame falls into column 0, the same cell the badge
            // uses later.
            grid.Children.Add(photoFrame);
            // The photo frame and the badge both sit in column 0 and bind visibility to the same
            // source, the badge negated, so exactly one of them shows. The Auto column then takes
            // the width of whichever is visible.
            // The view model holds no patient photo: the frame stays hidden and the badge shows.
            photoFrame.IsVisible = false;

            // UniformToFill scales an image to cover the 52 by 40 frame, and the frame's
            // ClipToBounds crops the overflow. For example, a square image becomes 52 by 52, and
            // 12 pixels of its height are cut off.
            var photo = new Image { Stretch = Stretch.UniformToFill };
            photoFrame.Child = photo;

            var badge = new Border
            {
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1)
            };
            // The badge also lands in column 0, so while the frame is hidden the Auto column is
            // exactly as wide as the badge plus its right margin of 10.
            grid.Children.Add(badge);
            BindResource(context, badge, Border.BackgroundProperty, "Brush.TealTint");
            BindResource(context, badge, Border.BorderBrushProperty, "Brush.TealTintBorder");

            var badgeText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                LetterSpacing = 0.3,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = badgeText;
            BindProperty(context, badgeText, TextBlock.TextProperty, "Initials");
            // The font size is looked up once here, so a later change to this resource does not
            // reach the badge.
            SetResource(context, badgeText, TextBlock.FontSizeProperty, "Font.Size.N9_5");
            BindResource(context, badgeText, TextBlock.ForegroundProperty, "Brush.TealDeep");

            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(details);
            // Because this star column has a bounded width, the name below can be trimmed with an
            // ellipsis instead of pushing the buttons out of view.
            Grid.SetColumn(details, 1);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            details.Children.Add(nameText);
            BindProperty(context, nameText, TextBlock.TextProperty, "FullName");
            SetResource(context, nameText, TextBlock.FontSizeProperty, "Font.Size.N12_5");
            BindResource(context, nameText, TextBlock.ForegroundProperty, "Brush.Ink");

            var infoRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };
            details.Children.Add(infoRow);

            var tag = new Border
            {
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(7, 1, 7, 1),
                VerticalAlignment = VerticalAlignment.Center
            };
            infoRow.Children.Add(tag);
            BindResource(context, tag, Border.BackgroundProperty, "Brush.TealTint");
            // When HasHousehold is false, the tag collapses and only the code remains in the info
            // row.
            BindProperty(context, tag, Visual.IsVisibleProperty, "HasHousehold");

            var tagText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            tag.Child = tagText;
            BindProperty(context, tagText, TextBlock.TextProperty, "HouseholdName");
            SetResource(context, tagText, TextBlock.FontSizeProperty, "Font.Size.N9_5");
            BindResource(context, tagText, TextBlock.ForegroundProperty, "Brush.TealDeep");

            var idText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            infoRow.Children.Add(idText);
            BindProperty(context, idText, TextBlock.TextProperty, "Code");
            SetResource(context, idText, TextBlock.FontFamilyProperty, "Font.Mono");
            SetResource(context, idText, TextBlock.FontSizeProperty, "Font.Size.N10_5");
            BindResource(context, idText, TextBlock.ForegroundProperty, "Brush.Muted2");

            var firstButton = new Button
            {
                Margin = new Thickness(10, 0, 0, 0),
                Padding = new Thickness(9, 5, 9, 5),
                CornerRadius = new CornerRadius(7),
                FontWeight = FontWeight.SemiBold,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(firstButton);
            Grid.SetColumn(firstButton, 2);
            BindProperty(context, firstButton, ContentControl.ContentProperty, "EditLabel");
            BindProperty(context, firstButton, Button.CommandProperty, "EditCommand");
            // When CanEdit is false, the button is hidden and the Auto column 2 measures zero
            // width, so the back button stays at the right edge.
            BindProperty(context, firstButton, Visual.IsVisibleProperty, "CanEdit");
            SetResource(context, firstButton, TemplatedControl.FontSizeProperty, "Font.Size.N11");
            BindResource(context, firstButton, TemplatedControl.BackgroundProperty, "Brush.TealTint");
            BindResource(context, firstButton, TemplatedControl.ForegroundProperty, "Brush.TealDeep");

            var secondButton = new Button
            {
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(9, 5, 9, 5),
                CornerRadius = new CornerRadius(7),
                FontWeight = FontWeight.SemiBold,
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(secondButton);
            // The back button has no visibility binding and is shown whatever the view model
            // state.
            Grid.SetColumn(secondButton, 3);
            BindProperty(context, secondButton, ContentControl.ContentProperty, "BackLabel");
            BindProperty(context, secondButton, Button.CommandProperty, "BackCommand");
            SetResource(context, secondButton, TemplatedControl.FontSizeProperty, "Font.Size.N11");
            BindResource(context, secondButton, TemplatedControl.BackgroundProperty, "Brush.Well");
            BindResource(context, secondButton, TemplatedControl.ForegroundProperty, "Brush.TealDeep");

            return root;
        }

        /// <summary>
        /// Binds the target property by path to whatever data context the target inherits, so a
        /// misspelled path fails quietly as a binding error rather than at compile time.
        /// </summary>
        private static void BindProperty(
            PatientProfileView context,
            AvaloniaObject target,
            AvaloniaProperty property,
            string source,
            bool negate = false)
        {
            // "!" ahead of the path reads the property's value first and then inverts it.
            target.Bind(property, new Binding(negate ? "!" + source : source));
        }

        /// <summary>
        /// The cast requires a StyledElement target. The Borders, TextBlocks and Buttons passed
        /// here all qualify, and the lookup walks up from that element's position in the tree.
        /// </summary>
        private static void BindResource(
            PatientProfileView context,
            AvaloniaObject target,
            AvaloniaProperty property,
            string key)
        {
            // A dynamic resource re-resolves whenever the resource with this key changes or
            // appears later (once the header is in the tree), so it is bound rather than set.
            target.Bind(property, ((StyledElement)target).GetResourceObservable(key));
        }

        /// <summary>
        /// Performs a one-time lookup in the application resources. A missing key leaves the
        /// property at its default without any error, and later changes to the resource are not
        /// picked up.
        /// </summary>
        private static void SetResource(
            PatientProfileView context,
            AvaloniaObject target,
            AvaloniaProperty property,
            string key)
        {
            // This needs a running Application, and it passes no theme variant to the lookup.
            if (Avalonia.Application.Current!.TryGetResource(key, null, out var value))
                target.SetValue(property, value);
        }
    }
}
