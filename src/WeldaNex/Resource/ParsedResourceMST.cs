/*
 * Maps one row of RES_ID_INFO_MST, which ties a resource ID to a Resources path and name, an
 * optional sprite name, a bundle ID, and load and pack modes. Convert reads the row from a
 * dictionary keyed by column name; Revert and getInsertString write it back as strings, with enums
 * as integers. The value constructor derives the ID from a name. Manager.GetObject uses the parsed
 * row to choose between loading from Resources and from an AssetBundle.
 */
using System;
using System.Collections.Generic;

namespace WeldaNex.Resource {
    public class ParsedResourceMST : WeldaNex.Database.ParsedBase {

        #region 列挙体 - Enum
        //---------------------------------------
        //					Enum
        //---------------------------------------
        public enum LOAD_MODE {
			NORMAL,
			FORCE_BUNDLE,
		}
		public enum PACK_TYPE {
			NORMAL,
			SPRITE,
		}
        #endregion

        #region 定数 - Consts
        //---------------------------------------
        //					Consts
        //---------------------------------------
        public static string TABLE_NAME = "RES_ID_INFO_MST";

        /// <summary>
        /// Column order here matches getInsertString.
        /// </summary>
        public static string[] COLUMNS_STRING_ARRAY = { "RESOURCE_ID", "RESOURCE_NAME", "RESOURCE_SUB_NAME", "RESOURCE_PATH", "BUNDLE_ID", "PACK_TYPE", "LOAD_MODE" };
        #endregion

        #region プロパティ - Property
        //---------------------------------------
        //				プロパティ
        //---------------------------------------
        private string _resourceID;
        private string _resourceName;
        private string _resourceSubName;
        private string _resourceRelativePath;
		/// <summary>
		/// -1 marks a resource with no bundle, and Manager then always loads it from Resources.
		/// </summary>
		private int     _bundleID;
        private LOAD_MODE _loadMode;
        private PACK_TYPE _packType;

		/// <summary>
		/// IDs are upper case to match Manager.GetObject, which upper-cases the requested ID before
		/// ParseByPK.
		/// </summary>
		public string ResourceID { get { return _resourceID; } }
		public string ResourceName { get { return _resourceName; } }
        public string ResourceSubName { get { return _resourceSubName; } }
        /// <summary>
        /// Manager joins this directly to ResourceName with nothing in between, so "ui/" and
        /// "title" give "ui/title".
        /// </summary>
        public string ResourcesRelativePath { get { return _resourceRelativePath; } }
		public int BundleID { get { return _bundleID; } }
		public LOAD_MODE LoadMode { get { return _loadMode; } }
        public PACK_TYPE PackType { get { return _packType; } }

        public override string TableName { get { return TABLE_NAME; } }
        public override string[] Columns { get { return COLUMNS_STRING_ARRAY; } }
        public override string PrimaryKeyColumn { get { return "RESOURCE_ID"; } }
        public override string KeyColumn { get { return "RESOURCE_NAME"; } }
        #endregion

        #region 継承関数 - Inherited Method
        //---------------------------------------
        //					継承関数
        //---------------------------------------
        public ParsedResourceMST(int dbCode) : base(dbCode) {
        }

        /// <summary>
        /// The ID is RES_ID_ followed by the upper-cased name. NORMAL uses the parent name and has
        /// no sub name, while every other pack type uses the sub name. For example, SPRITE with sub
        /// name "star" gives RES_ID_STAR and keeps "star" for Manager's exact sprite-name match.
        /// </summary>
        public ParsedResourceMST(string parentResName, string subResName, string relativePath ,PACK_TYPE packMode, LOAD_MODE loadMode, int bundleID) : base(0) {
            if (packMode == PACK_TYPE.NORMAL) {
                _resourceID = "RES_ID_" + parentResName.ToUpper();
                _resourceSubName = string.Empty;
            } else {
                _resourceID = "RES_ID_" + subResName.ToUpper();
                _resourceSubName = subResName;
            }
            _resourceName = parentResName;
            _bundleID = bundleID;
            _resourceRelativePath = relativePath;
            _packType = packMode;
            _loadMode = loadMode;
        }

        protected override void Convert(Dictionary<string, string> dbDic) {
            _resourceID = dbDic["RESOURCE_ID"];
            _resourceName = dbDic["RESOURCE_NAME"];
            _resourceSubName = dbDic["RESOURCE_SUB_NAME"];
            _resourceRelativePath = dbDic["RESOURCE_PATH"];
            // Int32.Parse throws on a bad cell, and Enum.Parse accepts names or numbers, so "1" or
            // "SPRITE" both give PACK_TYPE.SPRITE.
            _bundleID = Int32.Parse(dbDic["BUNDLE_ID"]);
            _packType = (PACK_TYPE)Enum.Parse(typeof(PACK_TYPE), dbDic["PACK_TYPE"]);
            _loadMode = (LOAD_MODE)Enum.Parse(typeof(LOAD_MODE), dbDic["LOAD_MODE"]);
        }
        protected override Dictionary<string, string> Revert() {
            Dictionary<string, string> d = new Dictionary<string, string>();
            d.Add("RESOURCE_ID", _resourceID);
            d.Add("RESOURCE_NAME", _resourceName);
            d.Add("RESOURCE_SUB_NAME", _resourceSubName);
            d.Add("RESOURCE_PATH", _resourceRelativePath);
            d.Add("BUNDLE_ID", _bundleID.ToString());
            // Enums are written as integers, so FORCE_BUNDLE becomes "1", which Convert reads
            // back.
            d.Add("PACK_TYPE", ((int)_packType).ToString());
            d.Add("LOAD_MODE", ((int)_loadMode).ToString());
            return d;
        }
        /// <summary>
        /// クラスの内容をDBに書き込む
        /// 現在書き込み処理は可変な引数を取れないので未実装
        /// </summary>
        public override void UpdateDB() { }
        /// <summary>
        /// Gives the values as a positional array in the column order above.
        /// </summary>
        public override string[] getInsertString() {
            return new string[] {
                _resourceID,
                _resourceName,
                _resourceSubName,
                _resourceRelativePath,
                _bundleID.ToString(),
                ((int)_packType).ToString(),
                ((int)_loadMode).ToString()
            };
        }
        #endregion
    }
}
