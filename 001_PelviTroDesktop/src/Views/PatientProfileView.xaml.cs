using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace PelviTro.Desktop.Views;

public partial class PatientProfileView : UserControl
{
    private partial class XamlClosure_18
    {
        /// <summary>
        /// Builds the profile header as a bottom-bordered row over a four-column grid and returns
        /// its root Border. Binding paths read the current data context, while brushes and font
        /// sizes come from resources looked up through the same context.
        /// </summary>
        public static object Build_15(IServiceProvider isp)
        {
            XamlIlContext.Context<PatientProfileView> context = CreateContext(isp);
            var root = new Border
            {
                Padding = new Thickness(16, 10, 16, 10),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            context.IntermediateRoot = root;
            BindResource(context, root, Border.BorderBrushProperty, "Brush.Line");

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
            grid.Children.Add(photoFrame);
            // The photo frame and the badge both sit in column 0 and bind visibility to the same
            // source, the badge negated, so exactly one of them shows. The Auto column then takes
            // the width of whichever is visible.
            BindProperty(context, photoFrame, Visual.IsVisibleProperty, XamlIlHelpers.knr());

            // UniformToFill fills the 52x40 frame and lets the overflow spill past it, which the
            // frame's ClipToBounds cuts off. For example, a 400x400 photo scales by max(52/400,
            // 40/400) = 0.13 to 52x52, so 12 px of height is clipped.
            var photo = new Image { Stretch = Stretch.UniformToFill };
            photoFrame.Child = photo;
            BindProperty(context, photo, Image.SourceProperty, XamlIlHelpers.knt());

            var badge = new Border
            {
                CornerRadius = new CornerRadius(20),
                Padding = new Thickness(7, 2, 7, 2),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                BorderThickness = new Thickness(1)
            };
            grid.Children.Add(badge);
            BindProperty(context, badge, Border.BackgroundProperty, XamlIlHelpers.knv());
            BindProperty(context, badge, Border.BorderBrushProperty, XamlIlHelpers.knx());
            BindProperty(context, badge, Visual.IsVisibleProperty, XamlIlHelpers.knr(), negate: true);

            var badgeText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                LetterSpacing = 0.3,
                VerticalAlignment = VerticalAlignment.Center
            };
            badge.Child = badgeText;
            BindProperty(context, badgeText, TextBlock.TextProperty, XamlIlHelpers.knz());
            SetResource(context, badgeText, TextBlock.FontSizeProperty, "Font.Size.N9_5");
            BindProperty(context, badgeText, TextBlock.ForegroundProperty, XamlIlHelpers.kob());

            var details = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            grid.Children.Add(details);
            // Column 1 is the only star column, so the details take whatever width the badge or
            // photo and the buttons leave. The name's ellipsis trimming relies on that limit.
            Grid.SetColumn(details, 1);

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            details.Children.Add(nameText);
            BindProperty(context, nameText, TextBlock.TextProperty, XamlIlHelpers.kod());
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
            // The tag hides on its own, while the id beside it always stays in the row.
            BindProperty(context, tag, Visual.IsVisibleProperty, XamlIlHelpers.kof());

            var tagText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center
            };
            tag.Child = tagText;
            BindProperty(context, tagText, TextBlock.TextProperty, XamlIlHelpers.koh());
            SetResource(context, tagText, TextBlock.FontSizeProperty, "Font.Size.N9_5");
            BindResource(context, tagText, TextBlock.ForegroundProperty, "Brush.TealDeep");

            var idText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            infoRow.Children.Add(idText);
            BindProperty(context, idText, TextBlock.TextProperty, XamlIlHelpers.koj());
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
            // Columns 2 and 3 are Auto and hold one button each. Hiding the first button collapses
            // its column, so the second moves up against the details.
            Grid.SetColumn(firstButton, 2);
            BindProperty(context, firstButton, ContentControl.ContentProperty, XamlIlHelpers.kol());
            BindProperty(context, firstButton, Button.CommandProperty, XamlIlHelpers.kon());
            BindProperty(context, firstButton, Visual.IsVisibleProperty, XamlIlHelpers.kop());
            // Font sizes are set once from static resources and do not follow later changes to
            // those resources. Brushes use dynamic resources and keep updating.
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
            Grid.SetColumn(secondButton, 3);
            BindProperty(context, secondButton, ContentControl.ContentProperty, XamlIlHelpers.kor());
            BindProperty(context, secondButton, Button.CommandProperty, XamlIlHelpers.kot());
            SetResource(context, secondButton, TemplatedControl.FontSizeProperty, "Font.Size.N11");
            BindResource(context, secondButton, TemplatedControl.BackgroundProperty, "Brush.Well");
            BindResource(context, secondButton, TemplatedControl.ForegroundProperty, "Brush.TealDeep");

            return root;
        }

        private static void BindProperty(
            XamlIlContext.Context<PatientProfileView> context,
            AvaloniaObject target,
            AvaloniaProperty property,
            IPropertyInfo source,
            bool negate = false)
        {
            // Not() goes in ahead of the property step, so the property's value is read first and
            // then inverted before it reaches the target.
            var path = new CompiledBindingPathBuilder();
            if (negate)
                path = path.Not();
            var extension = new CompiledBindingExtension(
                path.Property(source, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            // The extension takes its target property from the shared context. The context is
            // cleared right after, so the next call cannot pick up this property.
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, (BindingBase)binding);
        }

        private static void BindResource(
            XamlIlContext.Context<PatientProfileView> context,
            AvaloniaObject target,
            AvaloniaProperty property,
            string key)
        {
            // A dynamic resource yields a binding that re-resolves whenever the resource with this
            // key changes or appears later, so it is bound rather than set.
            var extension = new DynamicResourceExtension(key);
            context.ProvideTargetProperty = property;
            BindingBase binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            target.Bind(property, binding);
        }

        private static void SetResource(
            XamlIlContext.Context<PatientProfileView> context,
            AvaloniaObject target,
            AvaloniaProperty property,
            string key)
        {
            var extension = new StaticResourceExtension(key);
            context.ProvideTargetProperty = property;
            object value = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            // This value is written once as a local value, with no binding left behind.
            target.SetValue(property, value);
        }
    }
}
