using Sysaro.Protocol.Models;

namespace Sysaro.Protocol.Replay;

/// <summary>An airport's reference point.</summary>
public sealed record ReplayAirport(double Lat, double Lon);

/// <summary>A runway threshold, its heading and the displacement in metres along it.</summary>
public sealed record ReplayRunway(double Lat, double Lon, double Hdg, double Disp);

/// <summary>A simulated flight: its positions, its events and when it ends.</summary>
public sealed record ReplayFlight(IReadOnlyList<PositionPoint> Points, IReadOnlyList<FlightEvent> Events, long EndT);
