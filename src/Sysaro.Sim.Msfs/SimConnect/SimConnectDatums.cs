/*
 * Packed, sequential single-field structs used to marshal SimConnect values (a double, an int, or
 * fixed 32- or 256-character strings), with an enum naming those kinds.
 */
using System.Runtime.InteropServices;

namespace Sysaro.Sim.Msfs.SimConnect;

public enum SimConnectValueKind
{
    Float64,
    Int32,
    String32,
    String256,
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SimConnectFloat64Datum
{
    public double Value;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SimConnectInt32Datum
{
    public int Value;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SimConnectString32Datum
{
    /// <summary>
    /// ByValTStr with SizeConst marshals an inline fixed-length character buffer instead of a
    /// pointer.
    /// </summary>
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
    public string Value;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct SimConnectString256Datum
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Value;
}
