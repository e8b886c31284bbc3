/*
 * String keys that buffer input settings use to choose memory or filesystem buffering and record
 * format.
 */
namespace Agent.Common.Buffering;

public class BufferConstants
{
    public class BufferTypes
    {
        public const string Memory = "memory";
        public const string FileSystem = "filesystem";
    }

    public class Formats
    {
        public const string Json = "json";
        public const string None = "none";
    }
}
