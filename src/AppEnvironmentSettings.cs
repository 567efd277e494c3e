/*
 * Holds build and environment settings in a ScriptableObject asset that is loaded from Resources
 * the first time Instance is read. Per-environment URLs live in EnvironmentString arrays indexed
 * by ENVIRONMENT_KIND. The GetCurrent getters pick the entry for currentEnvironment.
 */
using System;
using UnityEngine;

[Serializable]
public class AppEnvironmentSettings : ScriptableObject {
    public const string FileName = "AppEnvironmentSettings";
    public const string Extention = ".asset";

    [HideInInspector] public string ProductName          = "表示アプリ名";
    [HideInInspector] public string BundleIdentifier     = "jp.co.company.applicationname";
    [HideInInspector] public string BundleVersion        = "0.0.0";

    // 以下はビルドスクリプトPostprocessBuildで書き換え
    [HideInInspector] public string MainBundlrSigneture  = "V000_00"; 
    [HideInInspector] public int buildNumber = 0;
    [HideInInspector] public int AndroidBundleVersionCode = 0;

    public enum ENVIRONMENT_KIND {
        SANDBOX,
        STAGING,
        PRODUCTION,
    };

    /// <summary>
    /// Holds one string per ENVIRONMENT_KIND; the array length comes from the enum, so three kinds
    /// give three slots, and the enum indexer casts the kind to its slot number.
    /// </summary>
    [Serializable]
    public class EnvironmentString {
        public string[] array;
        public EnvironmentString() {
            array = new string[Enum.GetValues(typeof(ENVIRONMENT_KIND)).Length];
        }
        public string this[int i] {
            get { return array[i]; }
            set { array[i] = value; }
        }
        public string this[ENVIRONMENT_KIND e] {
            get { return array[(int)e]; }
            set { array[(int)e] = value; }
        }

    }

    // 以下はビルドスクリプトから書き換え
    // 現在の環境
    [HideInInspector] public ENVIRONMENT_KIND currentEnvironment  = ENVIRONMENT_KIND.SANDBOX;

    [HideInInspector] public EnvironmentString appTopURL_iOS;
    [HideInInspector] public EnvironmentString appTopURL_Android;
    [HideInInspector] public EnvironmentString apiURL_iOS;
    [HideInInspector] public EnvironmentString apiURL_Android;
    [HideInInspector] public EnvironmentString assetBundleURL;
    [HideInInspector] public EnvironmentString dbUpdateURL;
    [HideInInspector] public EnvironmentString versionCheckURL;
    
    [HideInInspector] public bool enableAssetBundle = false;

    /// <summary>
    /// 主に外部からアクセスしてくるプロパティです。
    /// </summary>
    public static AppEnvironmentSettings Instance {
	    // Resources.Load returns null when no asset named AppEnvironmentSettings is under a
	    // Resources folder; the null is not cached, so each access tries the load again.
	    get {
		    if (instance == null) {
			    instance = Resources.Load<AppEnvironmentSettings>(FileName);
		    }
		    return instance;
	    }
    }

    private static AppEnvironmentSettings instance;
    public static string AssetsFolder { get { return string.Empty; } }
    public static string ResFolder { get { return string.Empty; } }

    /// <summary>
    /// Both folders are empty, so these give /AppEnvironmentSettings.asset and
    /// /AppEnvironmentSettings.
    /// </summary>
    public static string AssetsPath { get { return AssetsFolder + "/" + FileName + Extention; } }
	public static string ResourcePath { get { return ResFolder + "/" + FileName; } }

    /// <summary>
    /// Reading Instance here also triggers the load.
    /// </summary>
    public static bool IsCompleteSetup {
		get {
    		if (Instance == null) { return false; }
	    	return true;
		}
    }
    
    /// <summary>
    /// These read the Android arrays; for example, with currentEnvironment STAGING they return
    /// element 1.
    /// </summary>
    public string GetCurrentAppTopURL() { return appTopURL_Android[currentEnvironment]; }
    public string GetCurrentApiBaseURL() { return apiURL_Android[currentEnvironment]; }
    public string GetCurrentAssetBundleURL() { return assetBundleURL[currentEnvironment]; }
    public string GetCurrentVersionCheckURL() { return versionCheckURL[currentEnvironment]; }

}
