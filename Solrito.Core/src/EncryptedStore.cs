/*
 * Keeps JSON values on disk encrypted with AES-GCM under one 32-byte key held in the secret store.
 * Each file holds a 12-byte nonce, a 16-byte tag and the ciphertext, in that order.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Solrito.Core;

public sealed class EncryptedStore(string folder, ISecretStore secrets)
{
    private string directory = folder; private ISecretStore secretStore = secrets; private const string KeyName = "draft-key";
    private string Path(string name) => System.IO.Path.Combine(directory,name+".encrypted");
    /// <summary>
    /// A missing key, or one of any other length, is replaced by a new random key; files written
    /// under the old key then fail to decrypt.
    /// </summary>
    private byte[] Key() { var k=secretStore.Read(KeyName); if(k != null && k.Length == 32) return k; k=RandomNumberGenerator.GetBytes(32); secretStore.Write(KeyName,k); return k; }
    public void Save<T>(string name,T value)
    {
        Directory.CreateDirectory(directory); var plain=JsonSerializer.SerializeToUtf8Bytes(value,Json.Options); var nonce=RandomNumberGenerator.GetBytes(12); var tag=new byte[16]; var cipher=new byte[plain.Length];
        using(var aes=new AesGcm(Key(),16)) aes.Encrypt(nonce,plain,cipher,tag);
        // Writes to a ".new" file first and moves it over the target, so an interrupted save
        // leaves the previous file intact.
        var tmp=Path(name)+".new"; File.WriteAllBytes(tmp,[..nonce,..tag,..cipher]); File.Move(tmp,Path(name),true);
    }
    public T? Read<T>(string name) where T:class
    {
        // Data shorter than the 28-byte nonce and tag header is treated as absent.
        if(!File.Exists(Path(name))) return null; var data=File.ReadAllBytes(Path(name)); if(data.Length<28) return null; var plain=new byte[data.Length-28];
        using var aes=new AesGcm(Key(),16); aes.Decrypt(data[..12],data[28..],data[12..28],plain); return JsonSerializer.Deserialize<T>(plain,Json.Options);
    }
    public void Remove(string name) { try { File.Delete(Path(name)); } catch(IOException) { } }
    /// <summary>
    /// Only "workspace-*" files age out, judged by last write time against
    /// HistoryArchive.Retention; files that cannot be deleted are skipped.
    /// </summary>
    public void RemoveExpired(DateTimeOffset now) { if(!Directory.Exists(directory)) return; foreach(var f in Directory.GetFiles(directory,"workspace-*.encrypted")) if(now - File.GetLastWriteTimeUtc(f) > HistoryArchive.Retention) try { File.Delete(f); } catch(IOException) { } }
}
