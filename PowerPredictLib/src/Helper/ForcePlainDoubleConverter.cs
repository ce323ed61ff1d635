/*
 * Json.NET converter for double values that writes plain decimal text instead of exponent notation
 * and reads values back with invariant culture.
 */
using System;
using System.Globalization;
using Newtonsoft.Json;



namespace PowerPredictLib.Helper
{
    public class ForcePlainDoubleConverter : JsonConverter
    {
        public override void WriteJson(JsonWriter writer, object value,
                                       JsonSerializer serializer)
        {
            if (value is double)
            {

                double d = (double)value;

                // 不用科学计数法，最多保留6位小数
                writer.WriteRawValue(d.ToString("0.######", CultureInfo.InvariantCulture));
            }
            else
            {
                writer.WriteValue(value);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType,
                                        object existingValue, JsonSerializer serializer)
        {

            var value = reader.Value;

            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(double);
        }
    }
}
