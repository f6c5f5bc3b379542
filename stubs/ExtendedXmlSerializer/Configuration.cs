// Stand-in for the unserved package ExtendedXmlSerializer: the fluent configuration XmlInterop builds its serializer with.
using ExtendedXmlSerializer.ContentModel.Conversion;

namespace ExtendedXmlSerializer.Configuration;

public interface IConfigurationContainer
{
    IExtendedXmlSerializer Create();
}

public class ConfigurationContainer : IConfigurationContainer
{
    internal List<ISerializerConverter> Converters { get; } = new();
    internal bool ThreadProtection { get; private set; }
    internal bool AutoFormatting { get; private set; }
    internal bool ImmutableTypes { get; private set; }
    internal bool ParameterizedContent { get; private set; }

    /// <summary>
    /// Serialize and Deserialize run one at a time.
    /// </summary>
    public ConfigurationContainer EnableThreadProtection()
    {
        ThreadProtection = true;
        return this;
    }

    /// <summary>
    /// Members of simple types (text, numbers, converted types) are written as attributes instead of
    /// child elements.
    /// </summary>
    public ConfigurationContainer UseAutoFormatting()
    {
        AutoFormatting = true;
        return this;
    }

    /// <summary>
    /// This serializer writes no XML namespaces, so there are none to gather at the root.
    /// </summary>
    public ConfigurationContainer UseOptimizedNamespaces() => this;

    /// <summary>
    /// Read-only properties that match a constructor parameter are written and read.
    /// </summary>
    public ConfigurationContainer EnableImmutableTypes()
    {
        ImmutableTypes = true;
        return this;
    }

    /// <summary>
    /// Objects are built through their widest public constructor whose parameters all name properties.
    /// </summary>
    public ConfigurationContainer EnableParameterizedContent()
    {
        ParameterizedContent = true;
        return this;
    }

    public TypeConfiguration<T> Type<T>() => new(this);

    public IExtendedXmlSerializer Create() => new ExtendedXmlSerializer(this);
}

public class TypeConfiguration<T> : IConfigurationContainer
{
    private readonly ConfigurationContainer _container;

    internal TypeConfiguration(ConfigurationContainer container)
    {
        _container = container;
    }

    public TypeRegistration<TRegistered> Register<TRegistered>() => new(_container);

    public IExtendedXmlSerializer Create() => _container.Create();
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
