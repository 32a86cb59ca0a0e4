/*
 * Readonly record struct; two headers compare equal only when all six fields match.
 */
using System;

namespace ShieldwallReflect.Unreal;

public readonly record struct UObjectHeader(
    int Flags,
    int InternalIndex,
    nint ClassAddress,
    int NameIndex,
    int NameNumber,
    nint Outer);
