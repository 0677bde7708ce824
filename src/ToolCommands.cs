/*
 * Defines the routed command behind the plugin's menu item.
 */
using System.Windows.Input;

namespace OneVisionConverter
{
	public static class ToolCommands
	{
		public static readonly string MenuName = "Upload to OneVision Project";
		/// <summary>
		/// The same string serves as the command's display text and its name, with ToolCommands as
		/// owner type.
		/// </summary>
		public static readonly RoutedUICommand ConvertToOnevision = new RoutedUICommand(MenuName, MenuName, typeof(ToolCommands));
	}
}
