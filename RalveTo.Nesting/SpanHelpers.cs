/*
 * Reinterprets a reference to one type as elements of another, giving read-only spans or element
 * references over the same memory.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
/// <summary>
/// Length and index count TTo elements, and nothing checks them against the size of TFrom, so
/// callers must keep them within it.
/// </summary>
internal sealed class SpanHelpers { internal static ReadOnlySpan<TTo> CreateReadOnlySpan<TFrom,TTo>(in TFrom buffer, int length) => MemoryMarshal.CreateReadOnlySpan(ref Unsafe.As<TFrom,TTo>(ref Unsafe.AsRef(in buffer)), length); internal static ref TTo GetElementReference<TFrom,TTo>(ref TFrom source, int index) => ref Unsafe.Add(ref Unsafe.As<TFrom,TTo>(ref source), index); }
