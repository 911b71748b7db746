namespace System.Runtime.CompilerServices;

/// <summary>
/// Describes the nullability of the annotated object or reference type.
/// </summary>
/// <remarks>Internal copy of .NET >= 5.0 attribute (https://learn.microsoft.com/dotnet/api/system.runtime.compilerservices.nullableattribute)</remarks>
[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Property |
    AttributeTargets.Field |
    AttributeTargets.Event |
    AttributeTargets.Parameter |
    AttributeTargets.ReturnValue |
    AttributeTargets.GenericParameter,
    AllowMultiple = false,
    Inherited = false)]
#pragma warning disable
internal sealed class NullableAttribute : Attribute
{
    /// <summary>
    /// Creates an instance of the <see cref="NullableAttribute"/> attribute.
    /// </summary>
    /// <param name="nullable">
    /// Specifies whether the annotated entity should be processed as nullable.
    /// </param>
    public NullableAttribute(byte nullable) => NullableFlags = new byte[1] { nullable };

    /// <summary>
    /// Creates an instance of the <see cref="NullableAttribute"/> attribute.
    /// </summary>
    /// <param name="nullable">
    /// Specifies the index value to flags for the annotated entity.
    /// </param>
    public NullableAttribute(byte[] nullable) => NullableFlags = nullable;

    /// <summary>
    /// Gets a collection of numbers for nullable annotation for the type information.
    /// </summary>
    /// <remarks>
    /// 0 indicates an oblivious reference/value type. 1 indicates a not nullable reference / value type. 2 indicates a nullable reference / value type.
    /// </remarks>
    public byte[] NullableFlags { get; }
}
