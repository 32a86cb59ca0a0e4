/*
 * Readonly value type; two entries are equal only when index, address and flags all match.
 */
using System;

namespace ShieldwallReflect.Unreal;

public readonly record struct ObjectEntry(int Index, nint Address, int ItemFlags);
