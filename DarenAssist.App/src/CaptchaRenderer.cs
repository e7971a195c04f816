using Svg;

namespace DarenAssist.App;

/// <summary>Draws the account service's captcha SVG, already checked by SoftwareAccountClient.</summary>
internal static class CaptchaRenderer
{
    internal static Image Render(string svg) => SvgDocument.FromSvg<SvgDocument>(svg).Draw();
}
