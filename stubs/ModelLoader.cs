// Stand-in for the host platform: loads a model file (JSON) into the in-memory DomainDataSet.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Syrofen.Support.Support;

namespace Syrofen.Domain
{
    /// <summary>
    /// Reads { "id", "elements", "results", "computed", "invalid", "timeVariant" }. The model file
    /// is the data set's data source.
    /// </summary>
    public static class ModelLoader
    {
        public static DomainDataSet Load(string modelFile)
        {
            using (JsonDocument document = JsonDocument.Parse(File.ReadAllText(modelFile)))
            {
                JsonElement root = document.RootElement;
                DomainDataSet dataSet = new DomainDataSet(root.GetProperty("id").GetInt32(), modelFile);
                foreach (JsonElement item in root.GetProperty("elements").EnumerateArray())
                {
                    JsonElement type = item.GetProperty("type");
                    ModelElement element = new ModelElement(item.GetProperty("id").GetInt32(),
                        type.ValueKind == JsonValueKind.String ? type.GetString() : type.GetRawText());
                    foreach (JsonProperty property in item.EnumerateObject())
                    {
                        if (property.Name == "alternatives" || property.Name == "calculationOptions")
                        {
                            Dictionary<string, int> ids = property.Name == "alternatives" ? element.Alternatives : element.CalculationOptions;
                            foreach (JsonProperty id in property.Value.EnumerateObject())
                            {
                                ids.Add(id.Name, id.Value.GetInt32());
                            }
                        }
                        else if (property.Name != "id" && property.Name != "type")
                        {
                            element.Fields.Add(property.Name, Value(property.Value));
                        }
                    }
                    dataSet.Elements.Add(element.Id, element);
                }

                JsonElement section;
                if (root.TryGetProperty("results", out section))
                {
                    foreach (JsonProperty field in section.EnumerateObject())
                    {
                        Dictionary<int, Dictionary<int, object>> contexts = new Dictionary<int, Dictionary<int, object>>();
                        foreach (JsonProperty context in field.Value.EnumerateObject())
                        {
                            Dictionary<int, object> values = new Dictionary<int, object>();
                            foreach (JsonProperty value in context.Value.EnumerateObject())
                            {
                                values.Add(int.Parse(value.Name), Value(value.Value));
                            }
                            contexts.Add(int.Parse(context.Name), values);
                        }
                        dataSet.Results.Add(field.Name, contexts);
                    }
                }
                foreach (string list in new string[] { "computed", "invalid" })
                {
                    if (root.TryGetProperty(list, out section))
                    {
                        foreach (JsonProperty engine in section.EnumerateObject())
                        {
                            dataSet.EngineLists.Add(list + "/" + engine.Name, new HashSet<int>((HmIDCollection)Value(engine.Value)));
                        }
                    }
                }
                if (root.TryGetProperty("timeVariant", out section))
                {
                    foreach (JsonElement name in section.EnumerateArray())
                    {
                        dataSet.TimeVariantFields.Add(name.GetString());
                    }
                }
                return dataSet;
            }
        }

        /// <summary>
        /// true/false as bool, a number with a decimal point or exponent as double and any other
        /// as int, a string as string, an array of objects as collection rows, any other array as
        /// an HmIDCollection.
        /// </summary>
        private static object Value(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Number:
                    return value.GetRawText().IndexOfAny(new char[] { '.', 'e', 'E' }) >= 0 ? (object)value.GetDouble() : value.GetInt32();
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.Array:
                    if (value.GetArrayLength() > 0 && value[0].ValueKind == JsonValueKind.Object)
                    {
                        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
                        foreach (JsonElement item in value.EnumerateArray())
                        {
                            Dictionary<string, object> row = new Dictionary<string, object>();
                            foreach (JsonProperty property in item.EnumerateObject())
                            {
                                row.Add(property.Name, Value(property.Value));
                            }
                            rows.Add(row);
                        }
                        return rows;
                    }
                    HmIDCollection ids = new HmIDCollection();
                    foreach (JsonElement item in value.EnumerateArray())
                    {
                        ids.Add(item.GetInt32());
                    }
                    return ids;
                default:
                    return null;
            }
        }
    }
}
