// RTedge エッジランタイム (EdgeService) の代替 (stand-in)。
// 本物のランタイムはここでは入手できないため、MainWindow と LiveCamera が呼ぶメンバーだけを持つ。
// 設定は作業フォルダの EgRM.ini (Name=Value 行)、ログは EgRM.log、タグは EgRM.tag に置く。
// インジケータ (状態ランプ) は何もしない。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace RTedge.EGDEFINE
{
    public enum egTagDataType
    {
        DATATYPE_BOOL,
        DATATYPE_BYTE,
        DATATYPE_UINT16,
        DATATYPE_INT32,
        DATATYPE_STRING,
    }

    public class EdgeService
    {
        private const String SettingFile = "EgRM.ini";
        private const String LogFile = "EgRM.log";
        private const String TagFile = "EgRM.tag";

        private static readonly EdgeService instance = new EdgeService();
        private readonly Dictionary<int, int> ErrorID = new Dictionary<int, int>();
        private readonly SortedDictionary<String, object> Tags = new SortedDictionary<String, object>();

        public bool AutoRun;
        public bool Run;
        public UInt16 LogLevel = 0b_0000000111;
        public LogSave logSave = new LogSave();
        public IndicaterLiveTimer ServiceIndLiveTimer = new IndicaterLiveTimer();

        public int ReStart_cycle;
        public byte CameraCnt;
        public String HttpHost;
        public String HttpPort;
        public String Browser_name;
        public int Browser_cycle1;
        public int Browser_cycle6;
        public int Browser_cycle24;
        public int Monitor;

        public static EdgeService GetInstance()
        {
            return instance;
        }

        public void Startup(object owner)
        {
            AutoRun = (bool)GetPropertyOne(egTagDataType.DATATYPE_BOOL, "AutoRun", false);
        }

        /// <summary>
        /// 設定ファイルから name の値を読み、type の型で返します。無ければ def を返します。
        /// </summary>
        public object GetPropertyOne(egTagDataType type, String name, object def)
        {
            if (!File.Exists(SettingFile))
            {
                return def;
            }
            String value = File.ReadAllLines(SettingFile)
                .Where(line => line.Contains("=") && line.Substring(0, line.IndexOf('=')).Trim() == name)
                .Select(line => line.Substring(line.IndexOf('=') + 1).Trim())
                .FirstOrDefault();
            if (value == null)
            {
                return def;
            }
            switch (type)
            {
                case egTagDataType.DATATYPE_BOOL: return bool.Parse(value);
                case egTagDataType.DATATYPE_BYTE: return byte.Parse(value, CultureInfo.InvariantCulture);
                case egTagDataType.DATATYPE_UINT16: return UInt16.Parse(value, CultureInfo.InvariantCulture);
                case egTagDataType.DATATYPE_INT32: return int.Parse(value, CultureInfo.InvariantCulture);
                default: return value;
            }
        }

        public void GetProperty()
        {
            ReStart_cycle = (int)GetPropertyOne(egTagDataType.DATATYPE_INT32, "ReStart_cycle", 100000);
            CameraCnt = (byte)GetPropertyOne(egTagDataType.DATATYPE_BYTE, "CameraCnt", (byte)0);
            HttpHost = (String)GetPropertyOne(egTagDataType.DATATYPE_STRING, "HttpHost", "localhost");
            HttpPort = (String)GetPropertyOne(egTagDataType.DATATYPE_STRING, "HttpPort", "8088");
            Browser_name = (String)GetPropertyOne(egTagDataType.DATATYPE_STRING, "Browser_name", "");
            Browser_cycle1 = (int)GetPropertyOne(egTagDataType.DATATYPE_INT32, "Browser_cycle1", 100);
            Browser_cycle6 = (int)GetPropertyOne(egTagDataType.DATATYPE_INT32, "Browser_cycle6", 100);
            Browser_cycle24 = (int)GetPropertyOne(egTagDataType.DATATYPE_INT32, "Browser_cycle24", 100);
            Monitor = (int)GetPropertyOne(egTagDataType.DATATYPE_INT32, "Monitor", 1);
        }

        /// <summary>
        /// ログファイルへ 1 行書き出します。level のビットがフィルタに無いときは書きません。
        /// </summary>
        public void PrintLog(int level, int code, String kind, String format, params object[] args)
        {
            if ((level & logSave.LevelFilter) == 0)
            {
                return;
            }
            String message = (args != null && args.Length > 0) ? String.Format(format, args) : format;
            lock (logSave)
            {
                File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "\t" + kind + "\t" + code.ToString("X8") + "\t" + message + Environment.NewLine);
            }
        }

        /// <summary>
        /// エラーIDを保持します (ランタイムの共有メモリの代わり)。
        /// </summary>
        public void SetErrorID(int no, int id)
        {
            lock (ErrorID)
            {
                ErrorID[no] = id;
            }
        }

        /// <summary>
        /// タグを保持し、タグ表全体をタグファイルへ書き出します。
        /// </summary>
        public void TagWriteValue(object value, String tagName)
        {
            lock (Tags)
            {
                Tags[tagName] = value;
                File.WriteAllLines(TagFile, Tags.Select(tag => tag.Key + "=" + tag.Value));
            }
        }

        public void CreateIndicater()
        {
        }
    }

    public class IndicaterLiveTimer
    {
        public void RefleshStart()
        {
        }
    }
}
