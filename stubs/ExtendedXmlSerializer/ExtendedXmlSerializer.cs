// Stand-in for the unserved package ExtendedXmlSerializer: reads and writes objects as XML through reflection.
using System.Collections;
using System.Collections.Immutable;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using ExtendedXmlSerializer.Configuration;

namespace ExtendedXmlSerializer;

public interface IExtendedXmlSerializer
{
    string Serialize(XmlWriterSettings settings, object instance);

    T Deserialize<T>(string data);
}

/// <summary>
/// The root element is named after the type, a property after the property, and an item of a
/// collection after its own type, so a list typed object[] reads back the types it held. Dictionary
/// entries are Item elements with Key and Value. Members of simple types (text, numbers, converted
/// types) are attributes. For example:
/// &lt;XmlBgmData&gt;&lt;Items&gt;&lt;MusicFile MusicId="a" Path="a.wav" /&gt;&lt;/Items&gt;&lt;/XmlBgmData&gt;
/// Serialize and Deserialize run one at a time.
/// </summary>
internal class ExtendedXmlSerializer : IExtendedXmlSerializer
{
    private const string ItemElement = "Item";
    private readonly ConfigurationContainer _configuration;
    private readonly object _lock = new();

    public ExtendedXmlSerializer(ConfigurationContainer configuration)
    {
        _configuration = configuration;
    }

    public string Serialize(XmlWriterSettings settings, object instance)
    {
        lock (_lock)
        {
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder, settings))
            {
                WriteElement(writer, instance.GetType().Name, instance);
            }
            return builder.ToString();
        }
    }

    public T Deserialize<T>(string data)
    {
        lock (_lock)
        {
            var root = XDocument.Parse(data).Root ?? throw new XmlException("No root element");
            return (T)ReadElement(root, typeof(T), typeof(T).Assembly)!;
        }
    }

    #region writing

    private void WriteElement(XmlWriter writer, string name, object value)
    {
        writer.WriteStartElement(name);
        if (IsText(value.GetType()))
        {
            writer.WriteString(Format(value));
        }
        else if (value is IDictionary dictionary)
        {
            foreach (DictionaryEntry entry in dictionary)
            {
                writer.WriteStartElement(ItemElement);
                WriteMembers(writer, new[] { ("Key", entry.Key), ("Value", entry.Value) });
                writer.WriteEndElement();
            }
        }
        else if (value is IEnumerable items)
        {
            // A default ImmutableArray has no items to enumerate.
            if (value.GetType().GetProperty("IsDefault")?.GetValue(value) is not true)
            {
                foreach (var item in items)
                {
                    WriteElement(writer, item.GetType().Name, item);
                }
            }
        }
        else
        {
            WriteMembers(writer, GetMembers(value.GetType()).Select(property => (property.Name, property.GetValue(value))));
        }
        writer.WriteEndElement();
    }

    /// <summary>
    /// Attributes go first, as XML requires; null members are left out.
    /// </summary>
    private void WriteMembers(XmlWriter writer, IEnumerable<(string Name, object? Value)> members)
    {
        var present = members.Where(member => member.Value is not null).ToList();
        var asAttribute = present.ToLookup(member => IsText(member.Value!.GetType()));
        foreach (var (name, value) in asAttribute[true])
        {
            writer.WriteAttributeString(name, Format(value!));
        }
        foreach (var (name, value) in asAttribute[false])
        {
            WriteElement(writer, name, value!);
        }
    }

    #endregion

    #region reading

    private object? ReadElement(XElement element, Type type, Assembly assembly)
    {
        if (IsText(type))
        {
            return Parse(element.Value, type);
        }
        if (GetCollectionItemType(type) is { } itemType)
        {
            var items = element.Elements().Select(item => ReadElement(item, ResolveType(item.Name.LocalName, itemType, assembly), assembly)).ToList();
            return CreateCollection(type, itemType, items);
        }
        if (GetDictionaryTypes(type) is { } entryTypes)
        {
            var entries = element.Elements(ItemElement)
                .Select(item => (ReadMember(item, "Key", entryTypes.Key, assembly), ReadMember(item, "Value", entryTypes.Value, assembly)))
                .ToList();
            return Invoke(nameof(CreateDictionary), new[] { entryTypes.Key, entryTypes.Value }, entries);
        }
        return ReadObject(element, type, assembly);
    }

    /// <summary>
    /// Constructor parameters are filled from the members of the same name (a missing collection
    /// becomes empty); the other members found are set afterwards.
    /// </summary>
    private object ReadObject(XElement element, Type type, Assembly assembly)
    {
        var members = GetMembers(type);
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var constructor = GetConstructor(type);
        var parameters = constructor?.GetParameters() ?? Array.Empty<ParameterInfo>();
        var arguments = parameters
            .Select(parameter => ReadMember(element, properties.First(property => Matches(property, parameter)).Name, parameter.ParameterType, assembly) ?? Missing(parameter.ParameterType))
            .ToArray();
        var instance = constructor is null ? Activator.CreateInstance(type)! : constructor.Invoke(arguments);
        foreach (var property in members.Where(property => property.CanWrite && !parameters.Any(parameter => Matches(property, parameter))))
        {
            if (ReadMember(element, property.Name, property.PropertyType, assembly) is { } value)
            {
                property.SetValue(instance, value);
            }
        }
        return instance;
    }

    /// <summary>
    /// A member is read from an attribute or from a child element of its name, whichever is there.
    /// </summary>
    private object? ReadMember(XElement element, string name, Type type, Assembly assembly)
    {
        if (element.Attribute(name) is { } attribute)
        {
            return Parse(attribute.Value, type);
        }
        return element.Element(name) is { } child ? ReadElement(child, type, assembly) : null;
    }

    private object? Missing(Type type)
    {
        if (GetCollectionItemType(type) is { } itemType)
        {
            return CreateCollection(type, itemType, new List<object?>());
        }
        if (GetDictionaryTypes(type) is { } entryTypes)
        {
            return Invoke(nameof(CreateDictionary), new[] { entryTypes.Key, entryTypes.Value }, new List<(object?, object?)>());
        }
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    /// <summary>
    /// An item element names its type: the declared item type, a type of the root type's assembly,
    /// or a System type.
    /// </summary>
    private static Type ResolveType(string name, Type declared, Assembly assembly)
    {
        if (declared.Name == name)
        {
            return declared;
        }
        return assembly.GetTypes().FirstOrDefault(type => type.Name == name && !type.IsNested && !type.IsGenericTypeDefinition && declared.IsAssignableFrom(type))
            ?? Type.GetType("System." + name)
            ?? throw new XmlException($"Unknown type {name} for {declared.Name}");
    }

    /// <summary>
    /// The widest public constructor whose parameters all name properties.
    /// </summary>
    private ConstructorInfo? GetConstructor(Type type)
    {
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        return type.GetConstructors()
            .Where(constructor => constructor.GetParameters().All(parameter => properties.Any(property => Matches(property, parameter))))
            .OrderByDescending(constructor => constructor.GetParameters().Length)
            .FirstOrDefault();
    }

    private static object CreateCollection(Type type, Type itemType, List<object?> items)
    {
        var array = Array.CreateInstance(itemType, items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            array.SetValue(items[i], i);
        }
        return type.IsArray ? array : Invoke(nameof(CreateImmutableArray), new[] { itemType }, array);
    }

    private static ImmutableArray<T> CreateImmutableArray<T>(T[] items) => ImmutableArray.Create(items);

    private static ImmutableDictionary<TKey, TValue> CreateDictionary<TKey, TValue>(List<(object? Key, object? Value)> entries) where TKey : notnull =>
        entries.ToImmutableDictionary(entry => (TKey)entry.Key!, entry => (TValue)entry.Value!);

    private static object Invoke(string method, Type[] typeArguments, object argument) =>
        typeof(ExtendedXmlSerializer).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!
            .MakeGenericMethod(typeArguments)
            .Invoke(null, new[] { argument })!;

    #endregion

    #region types

    private bool IsText(Type type) =>
        type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(Guid)
        || _configuration.Converters.Any(converter => converter.IsSatisfiedBy(type));

    private string Format(object value) =>
        _configuration.Converters.FirstOrDefault(converter => converter.IsSatisfiedBy(value.GetType())) is { } converter
            ? converter.Format(value)
            : Convert.ToString(value, CultureInfo.InvariantCulture)!;

    private object? Parse(string text, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (_configuration.Converters.FirstOrDefault(converter => converter.IsSatisfiedBy(type)) is { } converter)
        {
            return converter.Parse(text);
        }
        if (type.IsEnum)
        {
            return Enum.Parse(type, text);
        }
        return type == typeof(Guid) ? Guid.Parse(text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Arrays and ImmutableArray are read as collections; ImmutableDictionary through GetDictionaryTypes.
    /// </summary>
    private static Type? GetCollectionItemType(Type type) =>
        type.IsArray ? type.GetElementType()
        : type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ImmutableArray<>) ? type.GetGenericArguments()[0]
        : null;

    private static (Type Key, Type Value)? GetDictionaryTypes(Type type) =>
        type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ImmutableDictionary<,>)
            ? (type.GetGenericArguments()[0], type.GetGenericArguments()[1])
            : null;

    /// <summary>
    /// Settable properties, and read-only ones that a constructor parameter names.
    /// </summary>
    private IReadOnlyList<PropertyInfo> GetMembers(Type type)
    {
        var parameters = type.GetConstructors().SelectMany(constructor => constructor.GetParameters()).ToList();
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.GetIndexParameters().Length == 0 && property.CanRead)
            .Where(property => property.SetMethod?.IsPublic == true || parameters.Any(parameter => Matches(property, parameter)))
            .ToList();
    }

    private static bool Matches(PropertyInfo property, ParameterInfo parameter) =>
        string.Equals(property.Name, parameter.Name, StringComparison.OrdinalIgnoreCase);

    #endregion
}
