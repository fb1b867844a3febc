/*
 * Describes a font choice; an empty resource name marks a system font.
 */
namespace Render.Wpf.Common;

public sealed record FontOption(string Id, string DisplayName, string FileName, string ResourceName)
{
	public bool IsSystem => string.IsNullOrEmpty(ResourceName);
}
