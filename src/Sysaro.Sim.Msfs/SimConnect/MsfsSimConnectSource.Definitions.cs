namespace Sysaro.Sim.Msfs.SimConnect;

public sealed partial class MsfsSimConnectSource
{
    /// <summary>One definition per variable: the variable's index in <see cref="MsfsSimConnectVariables.All"/>.</summary>
    private enum DataDefinition
    {
    }

    /// <summary>One request per variable: the variable's index in <see cref="MsfsSimConnectVariables.All"/>.</summary>
    private enum DataRequest
    {
    }
}
