namespace Virgo_DRT.Devices
{
    // ReSharper disable InconsistentNaming
    // ReSharper disable once InconsistentNaming
    static class AdTecMatchMessage
    {
        /// 命令类 ///
        /// <summary>
        /// 预设模式
        /// </summary>
        public const string PRESET = "G";
        /// <summary>
        /// 自动模式
        /// </summary>
        public const string AUTO = "L";
        /// <summary>
        /// 手动模式
        /// </summary>
        public const string MANUAL = "M";
        /// <summary>
        /// 预设模式可调整位置
        /// </summary>
        public const string PRESET_MEM = "P";

        /// <summary>
        /// 开始询问匹配器状态
        /// </summary>
        public const string START_QUERY = "S3";
        /// <summary>
        /// 停止询问匹配器状态
        /// </summary>
        public const string STOP_QUERY = "SP";
        /// <summary>
        /// 写储存器Px的值为Vx:$APGRVx,Px
        /// </summary>
        public const string WRITE_POS = "$APGR";
        /// <summary>
        /// 读取储存器Px的值:$APRRPx
        /// </summary>
        public const string READ_POS = "$APRR";
    }
}
