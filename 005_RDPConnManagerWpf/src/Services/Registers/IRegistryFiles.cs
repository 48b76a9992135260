namespace RDPConnManager.Wpf.Services.Registers;

/// <summary>File pickers and disk access for the register view models.</summary>
public interface IRegistryFiles
{
    /// <summary>The chosen file to open, or null when cancelled.</summary>
    string? Open(string filter);
    /// <summary>The chosen file to save to, or null when cancelled.</summary>
    string? Save(string fileName, string filter);
    byte[] Read(string path);
    void Write(string path, byte[] data);
}
