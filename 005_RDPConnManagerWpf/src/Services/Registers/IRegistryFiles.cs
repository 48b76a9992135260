namespace RDPConnManager.Wpf.Services.Registers;

/// <summary>File choosing, reading and writing for the registers' imports and exports.</summary>
public interface IRegistryFiles
{
    string? Open(string filter);
    string? Save(string fileName, string filter);
    byte[] Read(string path);
    void Write(string path, byte[] data);
}
