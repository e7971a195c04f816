/*
 * Sets a form's icon from an embedded manifest resource that is loaded once and shared by all
 * forms.
 */
namespace WeChatAdd.Shared;

/// <summary>The product's window icon (placeholder art).</summary>
internal static class AppBranding
{
    private static readonly Icon AppIcon = new(typeof(AppBranding).Assembly.GetManifestResourceStream("ElnoTixAssistant.AppIcon.ico")!);

    internal static void Apply(Form form) => form.Icon = AppIcon;
}
