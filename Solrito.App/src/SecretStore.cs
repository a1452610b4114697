/*
 * Keeps each named secret in its own file under the app's folder, encrypted with DPAPI for the
 * current Windows user. A secret without a file reads as null.
 */
using System.IO;
using System.Security.Cryptography;
using Solrito.Core;

namespace Solrito.App;

internal sealed class SecretStore : ISecretStore
{
    private static readonly string Folder = Path.Combine(Prefs.Folder, "secrets");

    public byte[] Read(string name)
    {
        var file = Path.Combine(Folder, name);
        return File.Exists(file) ? ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser) : null;
    }

    public void Write(string name, byte[] data)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(Path.Combine(Folder, name), ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
    }

    // File.Delete throws when the folder itself is missing, as it is before the first secret.
    public void Delete(string name)
    {
        var file = Path.Combine(Folder, name);
        if (File.Exists(file)) File.Delete(file);
    }
}
