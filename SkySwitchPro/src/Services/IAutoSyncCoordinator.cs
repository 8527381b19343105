/*
 * Declares the auto-sync coordinator, which is fed each GPS evaluation with mount power and
 * weather, is told of disconnects, and publishes display state.
 */
using System;
using Microsoft.Extensions.Logging;
using SkySwitchPro.Models;

namespace SkySwitchPro.Services;

public interface IAutoSyncCoordinator
{
    MountSyncDisplay Current { get; }
    event EventHandler<MountSyncDisplay> StateChanged;
    void OnGpsEvaluation(GpsFixEvaluationResult result, GpsData gps, MountPowerState mountPower, WeatherData weather);
    void OnDisconnected();
}
