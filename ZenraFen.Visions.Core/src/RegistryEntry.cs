/*
 * Holds a registry key and its unsigned 64-bit value.
 */
using System.Text.Json;

namespace ZenraFen;

public sealed record RegistryEntry(int Key, ulong Value);
