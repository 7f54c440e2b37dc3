namespace Orion
{
    /// <summary>
    /// Event codes of the ORIONPRO plug-in; OPROCONNECTION reports the open and close codes, and
    /// OrionPRO.Connected follows them.
    /// </summary>
    public enum OPROPLUGIN_EventCode : uint
    {
        EVENT_OPEN = ResultCode.ModuleStatus_Connected,
        EVENT_CLOSE = ResultCode.ModuleStatus_Disconnected,
        EVENT_SUB = ResultCode.ModuleStatus_Subscribed,
        EVENT_UNSUB = ResultCode.ModuleStatus_Unsubscribed,
        EVENT_SYSTEM_ERROR = ResultCode.Message_SendError
    }
}
