using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Aurora {
    /// <summary>
    /// The launcher's texts for one language, from the embedded table Aurora.LauncherLocales
    /// (language, then key, then text). Shared with the installer, which links this file.
    /// </summary>
    public sealed class LauncherLocale {
        static readonly string[] Codes={"TH","EN","CN","VI"};
        // Engine progress texts, matched whole or as a prefix followed by a space and a count or path
        // that the localized line keeps as {0}.
        static readonly string[,] Engine={{"กำลังอ่านรายการแพตช์","progress_manifest"},{"ตรวจการอัปเดต","progress_checking"},{"ตรวจสอบไฟล์","progress_verifying"},{"download-phase","progress_download"},
            {"ดาวน์โหลด","progress_downloading"},{"ใช้ไฟล์ที่ดาวน์โหลดแล้ว","progress_cached"},{"retry:metadata","retry_metadata"},{"retry:content","retry_content"},{"retry:integrity","retry_integrity"},
            {"กำลังติดตั้งแพตช์","progress_installing"},{"ติดตั้ง","progress_install_file"},{"พร้อมเล่น","progress_ready"}};
        static readonly Dictionary<string,Dictionary<string,string>> Tables=Read();
        readonly Dictionary<string,string> texts;
        public string Code { get; private set; }
        LauncherLocale(string code,Dictionary<string,string> texts){Code=code;this.texts=texts;}
        /// <summary>
        /// Any code outside TH, EN, CN and VI gives TH, as GameSettings.Load does.
        /// </summary>
        public static LauncherLocale Load(string root,string code){
            string c=Array.IndexOf(Codes,code)<0?"TH":code;
            return new LauncherLocale(c,Tables[c]);
        }
        static Dictionary<string,Dictionary<string,string>> Read(){
            using(Stream s=typeof(LauncherLocale).Assembly.GetManifestResourceStream("Aurora.LauncherLocales")) using(StreamReader r=new StreamReader(s)) return Json.Read<Dictionary<string,Dictionary<string,string>>>(r.ReadToEnd());
        }
        /// <summary>
        /// Throws KeyNotFoundException for a key missing from the table.
        /// </summary>
        public string T(string key){return texts[key];}
        public string F(string key,params object[] values){return string.Format(T(key),values);}
        /// <summary>
        /// Windows fonts that cover each script: Leelawadee UI and Tahoma for Thai, Microsoft YaHei and
        /// SimSun for Simplified Chinese, Segoe UI for Vietnamese and English.
        /// </summary>
        public static FontFamily Font(string root,string code){
            return new FontFamily(code=="TH"?"Leelawadee UI, Tahoma":code=="CN"?"Microsoft YaHei UI, Microsoft YaHei, SimSun":"Segoe UI, Tahoma");
        }
        /// <summary>
        /// An unknown text is shown as it is.
        /// </summary>
        public string Progress(string text){
            for(int i=0;i<Engine.GetLength(0);i++){
                if(text==Engine[i,0])return T(Engine[i,1]);
                if(text.StartsWith(Engine[i,0]+" ",StringComparison.Ordinal))return F(Engine[i,1],text.Substring(Engine[i,0].Length+1));
            }
            return text;
        }
        /// <summary>
        /// context is "update" or "settings". A network failure, a patch that fails verification
        /// (InvalidDataException) and any other update failure each have their own sentence.
        /// </summary>
        public string Error(Exception error,string context){
            return T(context=="settings"?"error_settings":error is WebException?"error_network":error is InvalidDataException?"error_data":"error_update");
        }
    }
    public static class AppIcon {
        /// <summary>
        /// The window icon, from the embedded resource Aurora.AppIcon.
        /// </summary>
        public static ImageSource Load(){
            using(Stream s=typeof(AppIcon).Assembly.GetManifestResourceStream("Aurora.AppIcon")){BitmapFrame icon=BitmapFrame.Create(s,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);icon.Freeze();return icon;}
        }
    }
}
