/*
 * Converts between legacy XML text data and key/value pairs. GetValuesFromTextData reads the
 * root's child elements into camel-cased keys. The two public builders funnel into GetTextData,
 * which writes the pairs back as PascalCased child elements under a schema-specific root. Only the
 * four schemas in the prefix table produce text data; any other schema name yields null.
 */
using System.Dynamic;
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    /// <summary>
    /// A leading U+FEFF would make XDocument.Parse fail, so it is stripped first.
    /// </summary>
    private const char ByteOrderMark = '\uFEFF';

    /// <summary>
    /// Maps a schema's type name to the prefix of the XML root name. A name missing from this table
    /// makes GetTextData return null.
    /// </summary>
    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        { ChangeLogSchemas.Application.Type.Name, "Application" },
        { ChangeLogSchemas.Document.Type.Name, "Document" },
        { ChangeLogSchemas.ComputerUsage.Type.Name, "ComputerUsage" },
        { ChangeLogSchemas.Tag.Type.Name, "Tag" }
    };

    /// <summary>
    /// This is a lazy iterator, so parsing, and any XmlException from malformed text, happens on
    /// first enumeration, not at the call.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, object>> GetValuesFromTextData(string textData)
    {
        if (!string.IsNullOrEmpty(textData) && textData[0] == ByteOrderMark)
            textData = textData.Substring(1);

        // Null or empty text yields an empty sequence rather than a parse error.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root;
        if (root == null)
            yield break;

        foreach (var element in root.Elements())
        {
            // Self-closing elements and IsOvernightActivity never become values.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
                continue;

            // A numeric RelatedActivityId becomes an int, so "42" yields 42; a non-numeric one
            // stays a string.
            object value = element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId)
                ? relatedActivityId
                : element.Value;

            yield return new KeyValuePair<string, object>(StringExtensions.ToCamelCase(element.Name.LocalName), value);
        }
    }

    public static string GetTextDataFromActivity(string schemaName, string entityTypeName, int? relatedActivityId, string activityNotes, ExpandoObject other)
    {
        return GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);
    }

    public static string GetTextDataFromGroup(string schemaName, string entityTypeName, ExpandoObject other)
    {
        return GetTextData(schemaName, entityTypeName, null, null, other);
    }

    /// <summary>
    /// The extra pairs come first, then RelatedActivityId, then Notes, and child elements keep that
    /// order.
    /// </summary>
    private static string GetTextData(string schemaName, string entityTypeName, int? relatedActivityId, string notes, ExpandoObject other)
    {
        // Nothing to write returns null rather than an empty root element.
        if ((other == null || !other.Any()) && !relatedActivityId.HasValue && notes == null)
            return null;

        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
            return null;

        // Other may be null when only the id or the notes are given.
        IEnumerable<KeyValuePair<string, object>> values = other
            ?? Enumerable.Empty<KeyValuePair<string, object>>();

        if (relatedActivityId.HasValue)
            values = values.Append(new KeyValuePair<string, object>("RelatedActivityId", relatedActivityId.Value));

        if (notes != null)
            values = values.Append(new KeyValuePair<string, object>("Notes", notes));

        var elements = values
            .Select(value => new XElement(StringExtensions.ToPascalCase(value.Key), value.Value))
            .ToArray();

        if (elements.Length == 0)
            return null;

        // Written unformatted, so the text is one line with no indentation.
        return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements)
            .ToString(SaveOptions.DisableFormatting);
    }

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        var prefix = TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName);
        if (prefix == null)
            throw new InvalidOperationException("Unknown text data schema name: " + schemaName);

        // For example, the Tag schema and entity type "Activity" give the root name
        // "TagActivityTextData".
        return prefix + entityTypeName + "TextData";
    }
}
