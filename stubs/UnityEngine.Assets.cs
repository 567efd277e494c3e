// Stand-in for the Unity engine's assets and web access (UnityEngine): Resources read from the
// Resources folder beside the build, JsonUtility over System.Text.Json, silent audio, asset bundles
// as zip archives with a text manifest, and WWW over real HTTP and file://. Only what the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Resources
    {
        private static string Root { get { return Path.Combine(AppContext.BaseDirectory, "Resources"); } }

        /// <summary>The asset at Resources/path.* (any extension).</summary>
        public static T Load<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, Path.GetDirectoryName(path) ?? string.Empty);
            if (!Directory.Exists(dir)) return null;
            return Directory.GetFiles(dir).Where(f => Path.GetFileNameWithoutExtension(f) == Path.GetFileName(path))
                .Select(f => Asset.FromFile<T>(f)).FirstOrDefault(a => a != null);
        }

        /// <summary>The asset at path, or each asset in folder path (a sprite sheet is a folder of its sprites).</summary>
        public static T[] LoadAll<T>(string path) where T : Object
        {
            var dir = Path.Combine(Root, path);
            if (!Directory.Exists(dir))
            {
                var single = Load<T>(path);
                return single == null ? new T[0] : new[] { single };
            }
            return Directory.GetFiles(dir).OrderBy(f => f).Select(f => Asset.FromFile<T>(f)).Where(a => a != null).ToArray();
        }

        /// <summary>
        /// Does nothing in this stub; Unity's frees assets that nothing references any more and
        /// returns an AsyncOperation.
        /// </summary>
        public static void UnloadUnusedAssets() { }
    }

    /// <summary>Turns a file's bytes into the asset type asked for; null when it can't.</summary>
    internal static class Asset
    {
        internal static T FromFile<T>(string file) where T : Object
        {
            return FromBytes<T>(Path.GetFileNameWithoutExtension(file), Path.GetExtension(file), File.ReadAllBytes(file));
        }

        internal static T FromBytes<T>(string name, string extension, byte[] bytes) where T : Object
        {
            Object asset = null;
            var type = typeof(T);
            // A .wav file gives a clip here with only a length and no sample data, and a sprite is
            // a bare object with only its name. Unity's AudioClip holds the samples, and its
            // Sprite holds a texture and its rect.
            if (extension.ToLowerInvariant() == ".wav" && type.IsAssignableFrom(typeof(AudioClip))) asset = AudioClip.FromWav(bytes);
            else if (type == typeof(Sprite)) asset = new Sprite();
            else if (type == typeof(AssetBundleManifest)) asset = new AssetBundleManifest(Encoding.UTF8.GetString(bytes));
            else if (typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract) asset = (Object)JsonUtility.FromJson(Encoding.UTF8.GetString(bytes), type);
            if (asset != null) asset.name = name;
            return asset as T;
        }
    }

    /// <summary>Public and [SerializeField] fields only, enums as numbers.</summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerOptions _options = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SerializedFields } },
        };

        public static string ToJson(object obj) { return JsonSerializer.Serialize(obj, obj.GetType(), _options); }
        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        /// <summary>
        /// Here any type, ScriptableObject subclasses included, gets a new instance. Unity's
        /// FromJson does not create UnityEngine.Object types; those take FromJsonOverwrite on an
        /// existing instance.
        /// </summary>
        internal static object FromJson(string json, Type type) { return JsonSerializer.Deserialize(json, type, _options); }

        private static void SerializedFields(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            info.Properties.Clear();
            for (var t = info.Type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || !(field.IsPublic || field.IsDefined(typeof(SerializeField)))) continue;
                    var property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    property.Get = field.GetValue;
                    property.Set = field.SetValue;
                    info.Properties.Add(property);
                }
            }
        }
    }

    public sealed class Sprite : Object { }

    public sealed class AudioClip : Object
    {
        /// <summary>Seconds.</summary>
        public float length { get; private set; }

        /// <summary>The length comes from the WAV's byte rate and data size.</summary>
        internal static AudioClip FromWav(byte[] wav)
        {
            int byteRate = 0, dataSize = 0;
            for (int pos = 12; pos + 8 <= wav.Length; pos += 8 + BitConverter.ToInt32(wav, pos + 4))
            {
                var chunk = Encoding.ASCII.GetString(wav, pos, 4);
                if (chunk == "fmt ") byteRate = BitConverter.ToInt32(wav, pos + 16);
                if (chunk == "data") dataSize = BitConverter.ToInt32(wav, pos + 4);
            }
            return new AudioClip { length = byteRate == 0 ? 0f : (float)dataSize / byteRate };
        }
    }

    /// <summary>Plays without sound: isPlaying from Play until Stop or Pause, or until a clip that does not loop has run its length.</summary>
    public sealed class AudioSource : Component
    {
        public AudioClip clip;
        public bool playOnAwake, mute, bypassEffects, bypassListenerEffects, bypassReverbZones, loop;
        public float volume = 1f, pitch = 1f;
        public int priority;
        private bool _playing;
        private double _startTime;

        public bool isPlaying { get { return _playing && (loop || clip == null || Engine.Now < _startTime + clip.length); } }

        /// <summary>delay is in samples at 44.1 kHz.</summary>
        public void Play(ulong delay = 0)
        {
            _playing = true;
            _startTime = Engine.Now + delay / 44100.0;
        }

        public void Pause() { _playing = false; }
        public void Stop() { _playing = false; }
    }

    public struct Hash128 { }

    /// <summary>A zip archive with one entry per asset.</summary>
    public sealed class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> _entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        internal static AssetBundle FromBytes(byte[] bytes)
        {
            try
            {
                var bundle = new AssetBundle();
                using (var zip = new ZipArchive(new MemoryStream(bytes)))
                {
                    foreach (var entry in zip.Entries)
                    {
                        using (var data = new MemoryStream())
                        {
                            entry.Open().CopyTo(data);
                            bundle._entries[entry.FullName] = data.ToArray();
                        }
                    }
                }
                return bundle;
            }
            catch (InvalidDataException e)
            {
                Debug.LogError("AssetBundle: not a bundle: " + e.Message);
                return null;
            }
        }

        /// <summary>The entry whose name, without its extension, is name.</summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            var key = _entries.Keys.FirstOrDefault(k => string.Equals(Path.GetFileNameWithoutExtension(k), name, StringComparison.OrdinalIgnoreCase));
            return key == null ? null : Asset.FromBytes<T>(name, Path.GetExtension(key), _entries[key]);
        }

        /// <summary>
        /// unloadAllLoadedObjects is ignored here, so assets already taken from the bundle stay
        /// usable. In Unity, true destroys them as well.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            _entries.Clear();
            destroyed = true;
        }
    }

    /// <summary>Text, a line per bundle: "name: dependency dependency …".</summary>
    public sealed class AssetBundleManifest : Object
    {
        private readonly Dictionary<string, string[]> _dependencies = new Dictionary<string, string[]>();

        internal AssetBundleManifest(string text)
        {
            foreach (var line in text.Split('\n').Where(l => l.Contains(':')))
            {
                var parts = line.Split(':', 2);
                _dependencies[parts[0].Trim()] = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
        }

        /// <summary>Every bundle that bundleName needs, directly or through another.</summary>
        public string[] GetAllDependencies(string bundleName)
        {
            var found = new List<string>();
            var next = new Queue<string>(new[] { bundleName });
            while (next.Count > 0)
            {
                string[] deps;
                if (!_dependencies.TryGetValue(next.Dequeue(), out deps)) continue;
                foreach (var dep in deps.Where(d => d != bundleName && !found.Contains(d)))
                {
                    found.Add(dep);
                    next.Enqueue(dep);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Always the empty default hash in this stub. Unity's answers the bundle's hash recorded
        /// in the manifest, which LoadFromCacheOrDownload uses to choose a cached copy.
        /// </summary>
        public Hash128 GetAssetBundleHash(string bundleName) { return new Hash128(); }
    }

    public sealed class WWWForm
    {
        internal readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
        public void AddField(string fieldName, string value) { fields.Add(new KeyValuePair<string, string>(fieldName, value)); }
    }

    /// <summary>GET, POST of a form, or a file:// read, on a background task.</summary>
    public class WWW : IDisposable
    {
        private static readonly HttpClient _http = new HttpClient(new HttpClientHandler { UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private volatile bool _done;
        private volatile float _progress;
        private byte[] _bytes;
        private string _error;
        private AssetBundle _assetBundle;

        public WWW(string url) : this(url, (HttpContent)null) { }
        public WWW(string url, WWWForm form) : this(url, new FormUrlEncodedContent(form.fields)) { }

        private WWW(string url, HttpContent post)
        {
            Task.Run(() => Fetch(url, post));
        }

        private async Task Fetch(string url, HttpContent post)
        {
            try
            {
                if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    _bytes = await File.ReadAllBytesAsync(new Uri(url).LocalPath, _cancel.Token);
                    return;
                }
                var request = new HttpRequestMessage(post == null ? HttpMethod.Get : HttpMethod.Post, url) { Content = post };
                using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, _cancel.Token))
                using (var stream = await response.Content.ReadAsStreamAsync(_cancel.Token))
                {
                    // progress rises with the bytes received, where the length is known
                    var length = response.Content.Headers.ContentLength;
                    var body = new MemoryStream();
                    var buffer = new byte[16384];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, _cancel.Token)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        if (length > 0) _progress = (float)body.Length / length.Value;
                    }
                    _bytes = body.ToArray();
                    if (!response.IsSuccessStatusCode) _error = (int)response.StatusCode + " " + response.ReasonPhrase;
                }
            }
            catch (Exception e)
            {
                _error = e.Message;
            }
            finally
            {
                _done = true;
            }
        }

        public bool isDone { get { return _done; } }
        public float progress { get { return _done ? 1f : _progress; } }
        public string error { get { return _done ? _error : null; } }
        public string text { get { return _done && _bytes != null ? Encoding.UTF8.GetString(_bytes) : string.Empty; } }

        public AssetBundle assetBundle
        {
            get
            {
                if (_assetBundle == null && _done && _error == null && _bytes != null) _assetBundle = AssetBundle.FromBytes(_bytes);
                return _assetBundle;
            }
        }

        public void Dispose() { _cancel.Cancel(); }

        /// <summary>Downloads every time: there is no cache here.</summary>
        public static WWW LoadFromCacheOrDownload(string url, Hash128 hash) { return new WWW(url); }

        public static string EscapeURL(string s) { return WebUtility.UrlEncode(s); }
        public static string UnEscapeURL(string s) { return WebUtility.UrlDecode(s); }
    }
}
