/*
 * Avalonia user control whose layout comes from its paired markup file.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PelviTro.Desktop.Views;

public partial class ReportsView : UserControl
{
    public ReportsView()
    {
        // Named child controls exist only after this call.
        InitializeComponent();
    }
}
