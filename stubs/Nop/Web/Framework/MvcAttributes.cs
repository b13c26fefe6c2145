// Stands in for nopCommerce's Nop.Web.Framework.Mvc.NoTrimAttribute.
namespace Nop.Web.Framework.Mvc;

/// <summary>
/// Marks a model property whose posted value is not trimmed
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NoTrimAttribute : Attribute
{
}
