namespace Virgo_DRT.Devices
{
    // ReSharper disable InconsistentNaming
    // ReSharper disable once InconsistentNaming
    static class AdTecRfMessage
    {
        /// 指令字符 ///
        public static string ANALOG;
        // 通信命令结束符
        public const string EOF = "\r";
        // 通信分隔符
        public const char DELIMITER = ' ';

        /// 命令类 ///
        /// <summary>
        /// 手动模式
        /// </summary>
        public const string MANUAL = "MANUAL";

        /// <summary>
        /// 切换 Generator_IO 模式
        /// </summary>
        public const string RS232 = "***";

        /// <summary>
        /// 射频功率
        /// <para>字符串格式：数值+单位（默认 W）</para>
        /// <para>字符串举例：1000 W</para>
        /// </summary>
        public const string SET_POWER = " W";

        /// <summary>
        /// 开启射频功率输出
        /// </summary>
        public const string RF_ON = "G";

        /// <summary>
        /// 关闭射频功率输出
        /// </summary>
        public const string RF_OFF = "S";

        /// <summary>
        /// 复位错误
        /// </summary>
        public const string ERR_RES = "N";

        /// <summary>
        /// 查询状态
        /// </summary>
        public const string QUERY = "Q";

        /// <summary>
        /// 完全复位
        /// </summary>
        public const string RESET = "RESET";

        /// <summary>
        /// 通信测试
        /// </summary>
        public const string CHK_COMM = "HS";
    }
}
