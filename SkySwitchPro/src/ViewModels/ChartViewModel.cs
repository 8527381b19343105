/*
 * Plots weather as it arrives. The constructor builds the axes and three line series and
 * subscribes to status updates. Each status with weather adds one point for each value present.
 * The x value is computed on the polling thread, and the points are added on the UI thread.
 */
using System;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using SkySwitchPro.Models;
using SkySwitchPro.Services;

namespace SkySwitchPro.ViewModels;

/// <summary>
/// A plot of the polled weather: temperature, humidity and pressure over time.
/// </summary>
public sealed class ChartViewModel : BaseViewModel
{
    private readonly IUiDispatcher _uiDispatcher;

    public ChartViewModel(IStatusPollingService polling, IUiDispatcher uiDispatcher)
    {
        _uiDispatcher = uiDispatcher;
        PlotModel.Axes.Add(new DateTimeAxis { Position = AxisPosition.Bottom, StringFormat = "HH:mm" });
        // Temperature and humidity share this left axis by key, while pressure has its own axis on
        // the right, since its values sit on a different scale.
        PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Key = "Climate", Title = "°C / %" });
        PlotModel.Axes.Add(new LinearAxis { Position = AxisPosition.Right, Key = "Pressure", Title = "hPa" });
        PlotModel.Series.Add(TemperatureSeries);
        PlotModel.Series.Add(HumiditySeries);
        PlotModel.Series.Add(PressureSeries);
        polling.StatusUpdated += OnStatusUpdated;
    }

    public PlotModel PlotModel { get; } = new() { Title = "Weather" };
    public LineSeries TemperatureSeries { get; } = new() { Title = "Temperature (°C)", YAxisKey = "Climate" };
    public LineSeries HumiditySeries { get; } = new() { Title = "Humidity (%)", YAxisKey = "Climate" };
    public LineSeries PressureSeries { get; } = new() { Title = "Pressure (hPa)", YAxisKey = "Pressure" };

    private void OnStatusUpdated(object? sender, FullDeviceStatus status)
    {
        if (status.Weather is not { } weather)
            return;
        // Local time makes the HH:mm axis labels match the user's clock; a missing receive time
        // falls back to now.
        var x = DateTimeAxis.ToDouble((status.ReceivedAtUtc ?? DateTime.UtcNow).ToLocalTime());
        // The series and plot are changed only inside the posted action, on the UI thread.
        _uiDispatcher.Post(() =>
        {
            Add(TemperatureSeries, x, weather.Temperature);
            Add(HumiditySeries, x, weather.Humidity);
            Add(PressureSeries, x, weather.Pressure);
            PlotModel.InvalidatePlot(true);
        });
    }

    private static void Add(LineSeries series, double x, double? y)
    {
        // A missing value skips only that series, so the series can hold different numbers of
        // points.
        if (y is { } value)
            series.Points.Add(new DataPoint(x, value));
    }
}
