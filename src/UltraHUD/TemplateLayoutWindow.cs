using System.Windows;

namespace UltraHUD;

/// <summary>
/// The window that shows a layout live. The builder only keeps a field of this type; nothing opens it.
/// </summary>
public class TemplateLayoutWindow : Window
{
}
