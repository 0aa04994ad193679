// RTedge エッジランタイムの共通関数 (CommonFunc) の代替 (stand-in): 呼び出し元のファイル名と行番号。
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace RTedge.EGDEFINE
{
    public static class CommonFunc
    {
        public static String GetFileName([CallerFilePath] String path = "")
        {
            return Path.GetFileName(path);
        }

        public static int GetLine([CallerLineNumber] int line = 0)
        {
            return line;
        }
    }
}
