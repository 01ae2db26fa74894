/*
 * Holds settings bound from configuration, here the data update interval.
 */
using System.Text.Json.Serialization;

namespace Dormevan.Ui.Data.Configuration;

public class ApplicationSettings
{
    [JsonPropertyName("UpdateDataInterval")]
    public int UpdateDataInterval { get; set; }
}
