/*
 * Holds a date, a Celsius temperature with derived Fahrenheit, and a summary.
 */
namespace GarvoVan.Api;

public class WeatherForecast
{
    public DateOnly Date { get; set; }

    public int TemperatureC { get; set; }

    public int TemperatureF => 32 + (int)(TemperatureC / 0.5556);

    public string? Summary { get; set; }
}
