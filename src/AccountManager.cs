/*
 * Keeps the user ID, password, a date and a sound flag in PlayerPrefs, each cached in a static
 * field that the getters fill lazily and the setters write through with an immediate Save. The
 * password is stored only in the form EncryptUtility.EncryptRJ256 returns, and it is decrypted on
 * first read. GetUserContext packs a timestamp, the ID and the password into one tab-separated,
 * encrypted, URL-escaped string. SetUserContext splits such a decrypted string back into UserID
 * and Password, and its setters persist them.
 */
using UnityEngine;
using System.Text;
using WeldaNex;

public class AccountManager : WeldaNex.SingletonBase<AccountManager>
{

    /// <summary>
    /// Only GetUserContext reads these keys, and only to log which ones are missing; they are the
    /// same keys that UserID and Password use.
    /// </summary>
    private static string[] paramKeyList_Str = { "uid", "pass" };      //ここはログイン周りが変わったり、新規に項目が増えたりしたらここを変更する

    private static string _userId = string.Empty;
    public static string UserID {
        get {
            // An empty cache counts as not loaded, so a stored empty ID is read again on every
            // get.
            if (string.IsNullOrEmpty(_userId) && PlayerPrefs.HasKey("uid")) {
                _userId = PlayerPrefs.GetString("uid");
            }
            return _userId;
        } 
        set {
            PlayerPrefs.SetString("uid", value);
            PlayerPrefs.Save();
            _userId = value;
        }
    }
    private static string _password = string.Empty;
    public static string Password {
        get {
            if (string.IsNullOrEmpty(_password) && PlayerPrefs.HasKey("pass")) {
                _password = EncryptUtility.DecryptRJ256(PlayerPrefs.GetString("pass")); 
            }
            return _password;
        }
        set {
            var encStr = EncryptUtility.EncryptRJ256(value);
            PlayerPrefs.SetString("pass", encStr); 
            PlayerPrefs.Save();

            _password = value;
        }
    }
    private static string _date = string.Empty;
    public static string Date {
        get {
            if (string.IsNullOrEmpty(_date) && PlayerPrefs.HasKey("date")) {
                _date = PlayerPrefs.GetString("date");
            }
            return _date;
        } 
    }

    private static bool _soundEnable = true;
    public static bool SoundSetting {
        get {
            // Read from PlayerPrefs on every get; a missing key defaults to 1, so sound starts
            // enabled.
            _soundEnable = (PlayerPrefs.GetInt("soundsetting", 1) != 0) ? true : false; 
            return _soundEnable;
        }
        set {
            _soundEnable = value;
            PlayerPrefs.SetInt("soundsetting", _soundEnable ? 1 : 0);
            PlayerPrefs.Save();
        }
    }

    /// <summary>
    /// Deletes every PlayerPrefs key, not just the account keys, and clears the cached values.
    /// </summary>
    public void UserReset()
    {
        UserID = string.Empty;
        // The fields are cleared directly; after DeleteAll the getters find no key and return
        // empty.
        _password = string.Empty;
        _date = string.Empty;
        PlayerPrefs.DeleteAll();
        PlayerPrefs.Save();
    }

    /// <summary>
    /// ユーザー情報を暗号化した文字列で取得
    /// </summary>
    public static string GetUserContext()
    {
        var sb = new StringBuilder();

        for (int i = 0; i < paramKeyList_Str.Length; i++)
        {
            var str = PlayerPrefs.GetString(paramKeyList_Str[i]);
            if (string.IsNullOrEmpty(str))
            {
                AppDebug.Log("ユーザー情報が存在しません " + paramKeyList_Str[i]);
            }
        }


        string uid = (string.IsNullOrEmpty(UserID)) ? string.Empty : UserID;
        string pas = (string.IsNullOrEmpty(Password)) ? string.Empty : Password;

        // Each field ends in a tab and has its own tabs removed, so the split in SetUserContext
        // lines up; for example, ID a\tb with password p gives the 14-digit time, then \tab\tp\t,
        // before encryption.
        sb.Append(System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\t");
        sb.Append(uid.Replace("\t", string.Empty) + "\t");
        sb.Append(pas.Replace("\t", string.Empty) + "\t");

        return WWW.EscapeURL(EncryptUtility.EncryptRJ256(sb.ToString()));
    }

    public static bool SetUserContext(string encStr)
    {
        // 暗号化文字列を復号
        var decStr = EncryptUtility.DecryptRJ256(encStr);

        // タブで３桁以上存在するかチェックする
        var sp = decStr.TrimEnd('\t').Split('\t');
        // Trailing tabs are trimmed first, so T\tu\t\t becomes T\tu, has two fields and fails
        // here; fields after the third are ignored.
        if (sp.Length < 3) 
        {
            Debug.LogError("ユーザ情報が不正です");
            return false;
        }

        // Any empty field is rejected; the trailing tab that GetUserContext writes is dropped before
        // the split.
        for (int i = 0; i < sp.Length; i++)
        {
            if (string.IsNullOrEmpty(sp[i])) 
            {
                Debug.LogError("ユーザ情報が不正です:" + sp[i]);
                return false;
            }
        }
        // Field 0, the timestamp, is not checked; the setters persist both values.
        UserID = sp[1];
        Password = sp[2];
        return true;
    }
}
