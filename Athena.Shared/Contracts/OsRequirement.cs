namespace Athena.Shared.Contracts.OsRequirement;

/// <summary>Bit flags for the OS and architecture a deployment step requires; None and Any match every system.</summary>
[Flags]
public enum OsRequirement
{
    None = 0,
    Any = 1,
    x64 = 2,
    x86 = 4,
    Win10 = 8,
    Win11 = 16,
    WinServer2016 = 32,
    WinServer2019 = 64,
    WinServer2022 = 128,
    WinServer2025 = 256,
    Linux = 512,
}
