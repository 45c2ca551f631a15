using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Aurora {
    public sealed class GameSettings {
        public int resolution = 2, particle = 1, view = 2, shadow = 1, skill = 1, brightness = 2, ambient = 100, effects = 100, bgm = 1;
        public bool windowed = true;
        public string language = "TH";
        public static readonly string[] Resolutions = {"1024 × 768", "1280 × 720", "1400 × 840", "1600 × 900", "1920 × 1080"};

        [DllImport("kernel32", CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileInt(string section,string key,int fallback,string path);
        [DllImport("kernel32", CharSet=CharSet.Unicode)] static extern uint GetPrivateProfileString(string section,string key,string fallback,StringBuilder value,int size,string path);
        [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)] static extern bool WritePrivateProfileString(string section,string key,string value,string path);
        static int Clamp(int v,int low,int high){return Math.Max(low,Math.Min(high,v));}
        static int Read(string path,string section,string key,int fallback,int low,int high){return Clamp((int)GetPrivateProfileInt(section,key,fallback,path),low,high);}
        public static string LocaleOverride(string root,string language,string key,string fallback){
            StringBuilder b=new StringBuilder(1024);GetPrivateProfileString("settings",key,fallback,b,b.Capacity,Path.Combine(root,"G01_GFONT","Locales","settings."+language+".ini"));return b.ToString();}
        public static GameSettings Load(string root){
            GameSettings s=new GameSettings();
            string bin=Path.Combine(root,"G02_GINFO","001.BIN");
            try{if(File.Exists(bin)){var x=File.ReadAllBytes(bin);if(x.Length>=124){s.particle=BitConverter.ToInt32(x,0);s.view=BitConverter.ToInt32(x,4);s.shadow=BitConverter.ToInt32(x,8);s.skill=BitConverter.ToInt32(x,20);s.brightness=BitConverter.ToInt32(x,36);s.ambient=BitConverter.ToInt32(x,40);s.effects=BitConverter.ToInt32(x,44);s.bgm=BitConverter.ToInt32(x,48);}}}catch(IOException){}
            string display=Path.Combine(root,".aurora","display.json");
            try{if(File.Exists(display)){int[] v=Json.Read<int[]>(File.ReadAllText(display));if(v.Length==2){s.resolution=Clamp(v[0],0,4);s.windowed=v[1]==1;}}}catch{}
            string ini=Path.Combine(root,"GameSettings.ini");
            s.resolution=Read(ini,"Display","resolution",s.resolution,0,4);
            s.windowed=Read(ini,"Display","windowed",s.windowed?1:0,0,1)==1;
            StringBuilder lang=new StringBuilder(16);
            GetPrivateProfileString("UI","language","TH",lang,16,ini);s.language=lang.ToString().ToUpperInvariant();if(Array.IndexOf(new string[]{"TH","EN","CN","VI"},s.language)<0)s.language="TH";
            s.particle=Read(ini,"Graphics","particle",s.particle,0,1);s.view=Read(ini,"Graphics","view",s.view,1,3);s.shadow=Read(ini,"Graphics","shadow",s.shadow,0,1);
            s.skill=Read(ini,"Graphics","skill",s.skill,0,1);s.brightness=Read(ini,"Graphics","brightness",s.brightness,1,9);
            s.ambient=Read(ini,"Audio","ambient",s.ambient,0,100);s.effects=Read(ini,"Audio","effects",s.effects,0,100);s.bgm=Read(ini,"Audio","bgm",s.bgm,0,1);
            return s;
        }
        public void Save(string root){
            string ini=Path.Combine(root,"GameSettings.ini");
            Directory.CreateDirectory(root);
            WriteValue(ini,"Display","resolution",Clamp(resolution,0,4).ToString());
            WriteValue(ini,"Display","windowed",windowed?"1":"0");
            WriteValue(ini,"UI","language",language);
            WriteValue(ini,"Graphics","particle",Clamp(particle,0,1).ToString());
            WriteValue(ini,"Graphics","view",Clamp(view,1,3).ToString());
            WriteValue(ini,"Graphics","shadow",Clamp(shadow,0,1).ToString());
            WriteValue(ini,"Graphics","skill",Clamp(skill,0,1).ToString());
            WriteValue(ini,"Graphics","brightness",Clamp(brightness,1,9).ToString());
            WriteValue(ini,"Audio","ambient",Clamp(ambient,0,100).ToString());
            WriteValue(ini,"Audio","effects",Clamp(effects,0,100).ToString());
            WriteValue(ini,"Audio","bgm",Clamp(bgm,0,1).ToString());
        }
        void WriteValue(string ini,string section,string key,string value){
            if(!WritePrivateProfileString(section,key,value,ini))throw new IOException("Cannot save game settings: "+section+"/"+key);
        }
    }
}
