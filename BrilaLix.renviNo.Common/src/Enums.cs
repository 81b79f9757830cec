/*
 * Small enums in three namespaces; a member with no explicit value equals 0, so
 * CpuHvmState.Present, BiosHvmState.Enabled and EngineState.Plus are each 0.
 */
namespace BrilaLix.renviNo.Common
{
    public enum SystemInfoState
    {
        Enabled = 1
    }

    public enum SendBotsCheckStats
    {
        NotSet = -1
    }
}

namespace BrilaLix.renviNo.Common.Interop
{
    public enum CpuHvmState
    {
        Present
    }

    public enum BiosHvmState
    {
        Enabled
    }
}

namespace BrilaLix.renviNo.VmInstanceCommon
{
    public enum EngineState
    {
        Plus
    }

    public enum GlTransportConfig
    {
        Windows = 1,
        WindowsLocal = 2
    }

    public enum Robustness
    {
        Disabled = 1
    }
}
