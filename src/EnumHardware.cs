/*
 * Enumerations used by the robot, RF matcher and RF generator code: online and auto flags,
 * communication mode, message direction, and makers of dry pumps, generators and matchers.
 */
namespace Virgo_DRT
{
    // 机械手、射频匹配器、射频电源的枚举类型
    public enum OnlineFlag
    {
        Offline,
        Online,
    }

    public enum AutoFlag
    {
        Manual,
        Auto,
    }

    public enum CommunicationType
    {
        Analogue, // 模拟模式通信
        RS232,
        Ethernet,
    }

    public enum MsgDirection
    {
        Unknown,
        To,
        From,
    }

    public enum DryPumpMFG
    {
        SKY = 1,
        Edwards = 2,
    }

    public enum GeneratorMFG
    {
        AdTec = 1,
        MKS = 2,
    }

    public enum MatchMFG
    {
        AdTec = 1,
        MKS = 2,
    }
}
