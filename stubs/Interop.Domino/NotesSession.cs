// Stand-in for Interop.Domino, the COM interop assembly of the HCL/IBM Notes client (a host
// program that can't be had here). Only the compile-time surface DominoCom uses is present; the
// engine's own DominoCom.Probe refuses NSF work off Windows before a session is ever made, and on
// a machine without the Notes client Initialize fails as it would there.
namespace Domino;

public interface NotesSession
{
    bool ConvertMime { get; set; }

    void Initialize(string password);
}

public class NotesSessionClass : NotesSession
{
    public bool ConvertMime { get; set; } = true;

    public void Initialize(string password) =>
        throw new PlatformNotSupportedException("HCL/IBM Notes client is not installed");
}
