// RTedge エッジランタイムのログ (LogSave) の代替 (stand-in): ログコードとレベルフィルタだけを持つ。
using System;

namespace RTedge.EGDEFINE
{
    public class LogSave
    {
        public const int EXE_START = 0x00000001;
        public const int TryCatch_Err = 0x00000002;
        public const int Function_StartEnd = 0x00000003;

        //書き出すログレベルのビット (1, 2, 4, 8=デバッグ)
        public UInt16 LevelFilter = 0b_0000000111;

        public void ResetLevelFilter(UInt16 level)
        {
            LevelFilter = level;
        }
    }
}
