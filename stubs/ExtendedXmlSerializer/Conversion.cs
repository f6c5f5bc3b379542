// Stand-in for the unserved package ExtendedXmlSerializer: the converter contract XmlInterop implements.
using System.Reflection;
using ExtendedXmlSerializer.Core.Specifications;

namespace ExtendedXmlSerializer.Core.Specifications
{
    public interface ISpecification<in T>
    {
        bool IsSatisfiedBy(T parameter);
    }
}

namespace ExtendedXmlSerializer.ContentModel.Conversion
{
    public interface IConverter<T> : ISpecification<TypeInfo>
    {
        T Parse(string data);

        string Format(T instance);
    }

    internal interface ISerializerConverter
    {
        bool IsSatisfiedBy(Type type);

        object? Parse(string data);

        string Format(object instance);
    }

    internal class SerializerConverter<T> : ISerializerConverter
    {
        private readonly IConverter<T> _converter;

        public SerializerConverter(IConverter<T> converter)
        {
            _converter = converter;
        }

        public bool IsSatisfiedBy(Type type) => _converter.IsSatisfiedBy(type.GetTypeInfo());

        public object? Parse(string data) => _converter.Parse(data);

        public string Format(object instance) => _converter.Format((T)instance);
    }
}
