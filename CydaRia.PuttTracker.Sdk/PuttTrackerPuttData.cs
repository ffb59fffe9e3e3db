/*
 * SDK-side copy of one device putt reading, filled field by field from CydaRiaPuttData.
 */
using CydaRia.Device;

namespace CydaRia.PuttTracker.Sdk;

public sealed class PuttTrackerPuttData
{
    public bool Success { get; init; }

    public int PuttId { get; init; }

    public int DistanceSensor1Millimeters { get; init; }

    public int DistanceSensor2Millimeters { get; init; }

    public int Sensor1BallReads { get; init; }

    public int Sensor2BallReads { get; init; }

    public int Sensor2NoBallReads { get; init; }

    public double SpeedInchesPerSecond { get; init; }

    /// <summary>
    /// Converts inches per second to miles per hour: 3600 seconds per hour divided by 63360 inches
    /// per mile, so 88 in/s gives about 5.0 mph.
    /// </summary>
    public double SpeedMilesPerHour => SpeedInchesPerSecond * 0.05681818d;

    public double DegreesOffCenter { get; init; }

    /// <summary>
    /// Values are copied as they come from the device, with no unit conversion or range checks.
    /// </summary>
    internal static PuttTrackerPuttData FromDevicePuttData(CydaRiaPuttData putt_data)
    {
        return new PuttTrackerPuttData
        {
            Success = putt_data.success,
            PuttId = putt_data.puttId,
            DistanceSensor1Millimeters = putt_data.dist1,
            DistanceSensor2Millimeters = putt_data.dist2,
            Sensor1BallReads = putt_data.sensor1ballreads,
            Sensor2BallReads = putt_data.sensor2ballreads,
            Sensor2NoBallReads = putt_data.sensor2noballreads,
            SpeedInchesPerSecond = putt_data.speed,
            DegreesOffCenter = putt_data.degOffCenter,
        };
    }
}
