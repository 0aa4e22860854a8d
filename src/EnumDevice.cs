namespace Virgo_DRT
{
    public enum ExtendPos // ChamberPosition，手指末端 Chamber 位置分布
    {
        /// <summary>
        /// Values are implicit, G1 = 0 to P4 = 5; reordering changes any stored value.
        /// </summary>
        G1, GB, G4, P1, PB, P4
    }

    public enum ActionStatus
    {
        /// <summary>
        /// Unknown is 0, so an unset ActionStatus reads as Unknown rather than Pending.
        /// </summary>
        Unknown = 0, // 未知状态

        /// <summary>
        /// 未执行
        /// </summary>
        Pending = 1,

        /// <summary>
        /// 已经发送命令
        /// </summary>
        SendCmd = 2,

        /// <summary>
        /// 收到机械手接收到命令反馈
        /// </summary>
        RecACK = 3,

        /// <summary>
        /// 收到机械手计划执行的过程反馈
        /// </summary>
        RecINF = 4,

        /// <summary>
        /// 完成
        /// </summary>
        Completed = 5,

        /// <summary>
        /// 执行完成一部分,用于Multi Page Command情况
        /// </summary>
        PartialDone = 6,

        /// <summary>
        /// 执行完成全部，用于Multi Page Command情况
        /// </summary>
        AllCompleted = 7,

        Timeout = 8, // 超时

        Error = 9, // 错误

        Cancel = 10 // 取消
    }

    public enum LightType // 指示灯颜色
    {
        RED, BLUE, GREEN, YELLOW, WHITE, BUZZER1
    }

    public enum LightStatus // 指示灯亮灭状态
    {
        OFF, ON, BLINK
    }

    internal enum MovePath
    {
        LPToPM,
        PMToLP
    }
}
