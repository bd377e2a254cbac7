// Stand-in for DotLib.Data, the maker's data library, which can't be had: plain MessagePack
// classes with one field each, keyed by name so that the default and contractless resolvers agree.
namespace DotLib.Data
{
    using MessagePack;

    [MessagePackObject(true)]
    public class Message
    {
        public string Text;
    }

    [MessagePackObject(true)]
    public class Connect
    {
        public string Name;
    }

    [MessagePackObject(true)]
    public class Platform
    {
        public string Name;
    }
}
