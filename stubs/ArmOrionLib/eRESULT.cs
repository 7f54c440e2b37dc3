// Stand-in for the result codes of the outside ArmOrionLib library, which can't be had: each
// member takes the value of the Orion.ResultCode constant that says the same thing.
using Orion;

namespace ArmOrionLib
{
    public enum eRESULT : uint
    {
        IDB_OK = ResultCode.Module_Started,
        IDB_STOPPEDMODULE = ResultCode.Module_Stopped,
        IDB_HASMODULEALREADY = ResultCode.Module_AlreadyStarted,
        IDB_FAILEDSTARTMODULE = ResultCode.Module_StartError,
        IDB_FAILEDOPENPORT = ResultCode.Module_CanNotOpenPort,
        IDB_PORTHASOPENED = ResultCode.ModuleStatus_COMPortOpen,
        IDB_ALLPORTHASOPENED = ResultCode.ModuleStatus_COMPortsOpen,
        IDB_PORTHASCLOSED = ResultCode.ModuleStatus_COMPortClosed,
        IDB_ALLPORTHASCLOSED = ResultCode.ModuleStatus_COMPortsClosed,
        IDB_ARMCONNECTIONESTABLISHED = ResultCode.ModuleStatus_Connected,
        IDB_ARMDISCONNECTED = ResultCode.ModuleStatus_Disconnected
    }
}
