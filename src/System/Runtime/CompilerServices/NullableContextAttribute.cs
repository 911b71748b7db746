namespace System.Runtime.CompilerServices;

/// <summary>
/// Specifies the default nullability of the members in the annotated context.
/// </summary>
/// <remarks>Internal copy of .NET >= 5.0 attribute (https://learn.microsoft.com/dotnet/api/system.runtime.compilerservices.nullablecontextattribute)</remarks>
[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Struct |
    AttributeTargets.Method |
    AttributeTargets.Interface |
    AttributeTargets.Delegate,
    AllowMultiple = false,
    Inherited = false)]
#pragma warning disable
internal sealed class NullableContextAttribute : Attribute
{
    /// <summary>
    /// Initializes a new instance of the <see cref="NullableContextAttribute"/> attribute.
    /// </summary>
    /// <param name="flag">
    /// Specifies the nullable flags that apply to entities in a particular context.
    /// </param>
    public NullableContextAttribute(byte flag) => Flag = flag;

    /// <summary>
    /// Specifies the nullable flags that apply to entities in a particular context.
    /// </summary>
    /// <remarks>
    /// 0 indicates an oblivious context. 1 indicates a not annotated context. 2 indicates an annotated context.
    /// </remarks>
    public byte Flag { get; }
}
