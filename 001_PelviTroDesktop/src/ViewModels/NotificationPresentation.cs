namespace PelviTro.Desktop.ViewModels;

/// <summary>How a notification row looks: icon tile colours by severity.</summary>
public static class NotificationPresentation
{
    /// <summary>Background and foreground hex colours for "info", "warning" or "danger".</summary>
    public static (string Bg, string Fg) IconColors(string severity) => severity switch
    {
        "danger" => ("#FEECEB", "#D92D20"),
        "warning" => ("#FFF6E6", "#8A6100"),
        _ => ("#E6F6F4", "#107569"),
    };
}
