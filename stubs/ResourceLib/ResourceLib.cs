// Stand-in for Vestris.ResourceLib (reading and writing the version resources of Windows executables), which no
// package registry reachable here serves. It holds only the members WindowsExecutableMetadataPatcher calls, a
// Windows-only path that throws on other systems before it gets here. Loading or saving a PE file is not supported
// here: Load and SaveTo throw PlatformNotSupportedException.
namespace Vestris.ResourceLib;

public static class Kernel32
{
    public enum ResourceTypes
    {
        RT_VERSION = 16,
    }
}

public sealed record ResourceId(Kernel32.ResourceTypes Type);

public abstract class Resource
{
}

public sealed class ResourceInfo : IDisposable
{
    public Dictionary<ResourceId, List<Resource>> Resources { get; } = new();

    public void Load(string filename) =>
        throw new PlatformNotSupportedException("Loading a Windows executable's resources is not supported here.");

    public void Dispose()
    {
    }
}

public class ResourceTableHeader
{
}

public class StringFileInfo : ResourceTableHeader
{
    public Dictionary<string, StringTable> Strings { get; } = new();
}

public class StringTable : ResourceTableHeader
{
    private readonly Dictionary<string, string> _strings = new();

    public string this[string key]
    {
        get => _strings[key];
        set => _strings[key] = value;
    }
}

public class VersionResource : Resource
{
    private readonly Dictionary<string, ResourceTableHeader> _tables = new();

    public ResourceTableHeader this[string key]
    {
        get => _tables.TryGetValue(key, out var table) ? table : null!;
        set => _tables[key] = value;
    }

    public void SaveTo(string filename) =>
        throw new PlatformNotSupportedException("Writing a Windows executable's resources is not supported here.");
}
