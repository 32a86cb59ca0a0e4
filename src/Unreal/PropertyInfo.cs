/*
 * Readonly record struct; equality covers all six fields, with the strings compared by value.
 */
using System;

namespace ShieldwallReflect.Unreal
{
    public readonly record struct PropertyInfo(
        string Name,
        string TypeName,
        int Offset,
        int ElementSize,
        int ArrayDim,
        nint DeclaringClass);
}
