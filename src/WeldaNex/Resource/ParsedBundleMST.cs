/*
 * Maps one row of BUNDLE_INFO_MST (a bundle's numeric ID, name, parent bundle ID and load mode) to
 * typed properties and back. Convert fills the fields from a dictionary keyed by column name,
 * while Revert and getInsertString turn them back into strings, writing enums as integers. Manager
 * uses it to find a bundle's name and the parent ID that selects its manifest, looking rows up
 * both with ParseByPK on the ID as text and with Parse on the bundle name.
 */
using System;
using System.Collections.Generic;

namespace WeldaNex.Resource {
    public class ParsedBundleMST : WeldaNex.Database.ParsedBase {

        #region 列挙体 - Enum
        //---------------------------------------
        //					Enum
        //---------------------------------------
		public enum BUNDLE_LOAD_MODE {
			NONPRELOAD,
			PRELOAD,
		}
        #endregion

        #region 定数 - Consts
        //---------------------------------------
        //					Consts
        //---------------------------------------
        public static string TABLE_NAME = "BUNDLE_INFO_MST";

        /// <summary>
        /// Column order here matches the value order in getInsertString.
        /// </summary>
        public static string[] COLUMNS_STRING_ARRAY = { "BUNDLE_ID", "BUNDLE_NAME", "PARENT_BUNDLE_ID", "LOAD_MODE" };
        #endregion

        #region プロパティ - Property
        //---------------------------------------
        //				プロパティ
        //---------------------------------------
        private int _bundleID;
        private string _bundleName;
        private int _parentBundleID;
        private BUNDLE_LOAD_MODE _loadMode;
		public int BundleID { get { return _bundleID; } }
        public string BundleName { get { return _bundleName; } }
        /// <summary>
        /// Manager.getAssetBundleManifest uses this value to select the manifest.
        /// </summary>
        public int ParentBundleID { get { return _parentBundleID; } }
        public BUNDLE_LOAD_MODE LoadMode { get { return _loadMode; } }

        public override string TableName { get { return TABLE_NAME; } }
        public override string[] Columns { get { return COLUMNS_STRING_ARRAY; } }
        public override string PrimaryKeyColumn { get { return "BUNDLE_ID"; } }
        public override string KeyColumn { get { return "BUNDLE_NAME"; } }
        #endregion

        #region 継承関数 - Inherited Method
        //---------------------------------------
        //					継承関数
        //---------------------------------------
        public ParsedBundleMST(int dbCode) : base(dbCode) {
        }

        /// <summary>
        /// Builds a row from the given values instead of from the database, passing 0 as the
        /// database code.
        /// </summary>
        public ParsedBundleMST(int bundleID, string bundleName, int parentBundleID, BUNDLE_LOAD_MODE loadMode) : base(0) {
            _bundleID = bundleID;
            _bundleName = bundleName;
            _parentBundleID = parentBundleID;
            _loadMode = loadMode; 
        }

        protected override void Convert(Dictionary<string, string> dbDic) {
            // Int32.Parse throws on a non-numeric or empty cell, and Enum.Parse accepts either a
            // name or a number, so "1" and "PRELOAD" both give PRELOAD.
            _bundleID = Int32.Parse(dbDic["BUNDLE_ID"]);
            _bundleName = dbDic["BUNDLE_NAME"];
            _parentBundleID = Int32.Parse(dbDic["PARENT_BUNDLE_ID"]);
            _loadMode = (BUNDLE_LOAD_MODE)Enum.Parse(typeof(BUNDLE_LOAD_MODE), dbDic["LOAD_MODE"]);
        }

        protected override Dictionary<string, string> Revert() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("BUNDLE_ID", _bundleID.ToString());
            d.Add("BUNDLE_NAME", _bundleName);
            d.Add("PARENT_BUNDLE_ID", _parentBundleID.ToString());
            // Written as the integer, so PRELOAD becomes "1", which Enum.Parse in Convert reads
            // back.
            d.Add("LOAD_MODE", ((int)_loadMode).ToString());
            return d;
        }
        /// <summary>
        /// クラスの内容をDBに書き込む
        /// 現在書き込み処理は可変な引数を取れないので未実装
        /// </summary>
        public override void UpdateDB() { }
        /// <summary>
        /// Gives the same values as Revert, as a positional array in column order.
        /// </summary>
        public override string[] getInsertString() {
            return new string[] {
                _bundleID.ToString(),
                _bundleName,
                _parentBundleID.ToString(),
                ((int)_loadMode).ToString()
            };
        }
        #endregion
    }
}
