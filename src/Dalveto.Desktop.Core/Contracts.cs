/*
 * Shared constants: the manager service and pipe names, the engine version string, guard recovery
 * reasons and the tenant key kind strings.
 */
namespace Dalveto.Desktop.Core;

public static class ManagerProtocol
{
    public const string ServiceName = "DALVETO-Manager";
    public const string PipeName = "DALVETO-Manager-v1";
    public const string EngineVersion = "0.8.12";
}
public enum GuardRecoveryReason { ServiceStart = 0, ServiceStop = 1, WindowsShutdown = 2 }
public static class TenantKeyKinds
{
    public const string Dalveto = "dalveto";
    public const string Amnezia = "amnezia";
}
