/*
 * Holds extension helpers for time values and XML deserialization.
 */
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Dormevan.Ui.Extensions.Converters;

public static class ValueConverters
{
    /// <summary>
    /// The span is added to DateTime.MinValue, so 90 minutes gives 01:30 on that first day. A
    /// negative span throws.
    /// </summary>
    public static DateTime ConvertTimeSpanToDateTime(this TimeSpan timeSpan)
    {
        var startDate = new DateTime();

        return startDate.AddMilliseconds(timeSpan.TotalMilliseconds);
    }

    public static T ConvertXElementToObject<T>(this XElement xElement)
        where T : class, new()
    {
        var serializer = new XmlSerializer(typeof(T));

        var reader = xElement.CreateReader();

        var deserializeObject = serializer.Deserialize(reader) as T;

        // When deserialization gives no T, a new default instance is returned instead of null.
        deserializeObject ??= new T();

        return deserializeObject;
    }
}
