using System;
using System.Reflection;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace ObteRo.Extensions;

/// <summary>
/// リボン作成用の拡張メソッド。
/// </summary>
public static class RibbonExtensions
{
    /// <summary>
    /// F1 キーで開くヘルプの URL。
    /// </summary>
    private const string HelpUrl = "https://help.example/";

    /// <summary>
    /// Adds a large push button for TCommand. The icon is Resources/Icons/{iconName}.png in this
    /// assembly, and a null assemblyPath means this assembly's location.
    /// </summary>
    public static PushButton? AddPushButton<TCommand>(
        this RibbonPanel panel,
        string name,
        string text,
        string tooltip,
        string iconName,
        string? assemblyPath = null,
        string? tooltipContext = null)
        where TCommand : IExternalCommand
    {
        var buttonData = new PushButtonData(name, text, assemblyPath ?? Assembly.GetExecutingAssembly().Location, typeof(TCommand).FullName)
        {
            ToolTip = tooltip,
            LargeImage = new BitmapImage(new Uri($"pack://application:,,,/QUAREFEN-ValmeLix;component/Resources/Icons/{iconName}.png", UriKind.Absolute))
        }.WithHelpUrl(tooltipContext);

        return panel.AddItem(buttonData) as PushButton;
    }

    /// <summary>
    /// Sets the help URL opened by F1. A non-null context becomes the button's extended tooltip.
    /// </summary>
    public static T WithHelpUrl<T>(this T data, string? context = null)
        where T : ButtonData
    {
        data.SetContextualHelp(new ContextualHelp(ContextualHelpType.Url, HelpUrl));
        if (context != null)
        {
            data.LongDescription = context;
        }

        return data;
    }
}
