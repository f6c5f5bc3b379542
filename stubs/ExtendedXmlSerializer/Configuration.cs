// Stand-in for the unserved package ExtendedXmlSerializer: the fluent configuration XmlInterop builds its serializer with.
using ExtendedXmlSerializer.ContentModel.Conversion;

namespace ExtendedXmlSerializer.Configuration;

/// <summary>
/// The serializer always behaves as the options XmlInterop turns on ask, and writes no XML
/// namespaces to gather at the root, so these calls just return the container.
/// </summary>
public class ConfigurationContainer
{
    internal List<ISerializerConverter> Converters { get; } = new();

    public ConfigurationContainer EnableThreadProtection() => this;

    public ConfigurationContainer UseAutoFormatting() => this;

    public ConfigurationContainer UseOptimizedNamespaces() => this;

    public ConfigurationContainer EnableImmutableTypes() => this;

    public ConfigurationContainer EnableParameterizedContent() => this;

    public TypeConfiguration<T> Type<T>() => new(this);
}

public class TypeConfiguration<T>
{
    private readonly ConfigurationContainer _container;

    internal TypeConfiguration(ConfigurationContainer container)
    {
        _container = container;
    }

    public TypeRegistration<TRegistered> Register<TRegistered>() => new(_container);

    public IExtendedXmlSerializer Create() => new ExtendedXmlSerializer(_container);
}

public class TypeRegistration<T>
{
    private readonly ConfigurationContainer _container;

    internal TypeRegistration(ConfigurationContainer container)
    {
        _container = container;
    }

    public ConverterRegistration<T> Converter() => new(_container);
}

public class ConverterRegistration<T>
{
    private readonly ConfigurationContainer _container;

    internal ConverterRegistration(ConfigurationContainer container)
    {
        _container = container;
    }

    /// <summary>
    /// Every type the converter is satisfied by is written and read as text through it.
    /// </summary>
    public TypeConfiguration<T> Using(IConverter<T> converter)
    {
        _container.Converters.Add(new SerializerConverter<T>(converter));
        return new TypeConfiguration<T>(_container);
    }
}
