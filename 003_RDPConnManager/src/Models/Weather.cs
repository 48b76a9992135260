/*
 * Immutable records for a weather lookup: a place with coordinates, a current report with readings
 * and a condition code, and that report's list of daily forecast days.
 */
using System.Collections.Generic;

namespace RDPConnManager.Models;

public sealed record WeatherPlace(string Name, string Region, string Country, double Latitude, double Longitude);

public sealed record WeatherDay(string Date, int Code, double Min, double Max, double Precipitation);

public sealed record WeatherReport(double Temperature, double FeelsLike, int Code, double Wind, int Humidity,
    bool IsDay, string UpdatedAt, List<WeatherDay> Days);
