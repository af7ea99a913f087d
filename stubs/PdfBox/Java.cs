// Stand-in for the java.io and java.util classes (byte streams, ArrayList) that the session history
// export writers call through IKVM; backed by .NET streams and lists.
namespace java.io
{
    /// <summary>Reads from a byte array; a read-only MemoryStream over it.</summary>
    public class ByteArrayInputStream(byte[] bytes) : MemoryStream(bytes, false);

    /// <summary>Collects written bytes in memory.</summary>
    public class ByteArrayOutputStream : MemoryStream
    {
        public byte[] toByteArray() => ToArray();
    }
}

namespace java.util
{
    public class ArrayList<T> : List<T>
    {
        public int size() => Count;
        public T get(int index) => this[index];
        public void clear() => Clear();
        public void addAll(IEnumerable<T> items) => AddRange(items);
    }
}
