using System.Windows;

namespace UltraHUD;

/// <summary>
/// The window that shows a layout live.
/// </summary>
public class TemplateLayoutWindow : Window
{
}
