/*
 * Pairs a Unity AssetBundleManifest with an ID and the base URL its bundles are downloaded from.
 * Manager.getAssetBundleLoadObject appends a bundle name to BaseURL, and it takes the bundle's
 * dependency list and hash from this manifest for the download.
 */
namespace WeldaNex.Resource {
    public class ManifestInfo {
        private UnityEngine.AssetBundleManifest _manifestBody;
        private int _manifestID = -1;
        private string _baseURL = string.Empty;

        public ManifestInfo(int manifestID, UnityEngine.AssetBundleManifest manifest, string baseURL) {
            _manifestID = manifestID;
            _baseURL = baseURL;
            _manifestBody = manifest;
        }

        public int ID { get { return _manifestID; } }
        public string BaseURL { get { return _baseURL; } }

        public string[] GetAllDependencies(string bundleName) {
            return _manifestBody.GetAllDependencies(bundleName);
        }

        public UnityEngine.Hash128 GetAssetBundleHash(string bundleName) {
            return _manifestBody.GetAssetBundleHash(bundleName);
        }
    }
}
