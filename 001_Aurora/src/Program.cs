/*
 * Plain data shapes for patch manifests, release notices, progress updates, launcher settings and
 * a per-file hash cache, plus one shared JSON serializer that reads and writes them. Callers
 * exchange these objects as JSON text through Json.Read and Json.Write.
 */
using System;
using System.Collections.Generic;

namespace Aurora {
    public sealed class PatchFile{public string path,sha256;public long size;}
    public sealed class Manifest{public int format=1;public string title="AURORA";public long version;public string loginHost;public int loginPort;public PatchFile[] files;}
    public sealed class ReleaseNotice{public int format=1;public long version;public string manifestSha256;}
    public sealed class VerifiedRelease{public Manifest manifest;public string digest;public bool smallProbe;}
    public sealed class Progress{public string text;public long done,total;public bool bytes;}
    public sealed class LauncherConfig{public string feed;}
    public sealed class CachedFile{public long size,ticks;public string hash;}
    /// <summary>
    /// Cache keys compare ignoring case, so two paths that differ only in letter case share one
    /// entry.
    /// </summary>
    public sealed class PatchCache{public int format=1;public Dictionary<string,CachedFile> files=new Dictionary<string,CachedFile>(StringComparer.OrdinalIgnoreCase);}
    /// <summary>
    /// All calls lock the single serializer instance, so concurrent threads take turns on it;
    /// payloads may be up to 32 MiB.
    /// </summary>
    public static class Json{public static readonly System.Web.Script.Serialization.JavaScriptSerializer Serializer=new System.Web.Script.Serialization.JavaScriptSerializer{MaxJsonLength=32*1024*1024,RecursionLimit=100};public static T Read<T>(string s){lock(Serializer)return Serializer.Deserialize<T>(s);}public static string Write(object o){lock(Serializer)return Serializer.Serialize(o);}}
}
