// Stand-in for the Chilkat .NET library (assembly ChilkatDotNet4): only the Gzip and Tar members
// TgzHelper calls. The real library needs a purchased unlock code; this stand-in has none, so
// UnlockComponent always refuses and every other member reports failure. TgzHelper then takes its
// own streaming tar / SharpCompress path, as it does when the library is not unlocked.
namespace Chilkat;

public class Gzip
{
    public bool UnlockComponent(string unlockCode) => false;

    public bool UnTarGz(string tgzPath, string destDir, bool noAbsolute) => false;
}

public class Tar
{
    public string WriteFormat { get; set; } = "gnu";

    public bool UnlockComponent(string unlockCode) => false;

    public bool AddDirRoot(string dirPath) => false;

    public bool WriteTarGz(string tgzPath) => false;
}
