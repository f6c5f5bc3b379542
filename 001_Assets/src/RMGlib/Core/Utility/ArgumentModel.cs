/*
 * Plain data holder for one script argument: a type number, a type name string and example data,
 * set through either constructor or the properties.
 */
namespace RMGlib.Core.Utility
{
    public class ArgumentModel
    {
        public ArgumentModel()
        {
        }

        public ArgumentModel(int typeNumber, string realType, string exampleData)
        {
            this.typeNumber = typeNumber;
            this.realType = realType;
            this.exampleData = exampleData;
        }

        public int typeNumber { get; set; }

        public string realType { get; set; }

        public string exampleData { get; set; }
    }
}
