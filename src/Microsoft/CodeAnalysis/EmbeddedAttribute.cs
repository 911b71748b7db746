using System;

namespace Microsoft.CodeAnalysis;

#pragma warning disable

/// <summary>
/// Marks a type as embedded in the assembly that declares it.
/// </summary>
internal sealed class EmbeddedAttribute : Attribute
{
}
