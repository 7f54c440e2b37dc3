/*
 * Declares a dual COM event interface that hands a message object over as IDispatch, two callback
 * delegates that take an object or a string, and an internal contract that turns a Message into
 * text and text into bytes.
 */
using System;
using System.Net.Sockets;

namespace Orion
{
	[System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsDual)]
	public interface ModuleEvents
	{
		void GetModuleMessageEvent([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] System.Object Message);
	}

    public delegate void EventDelegate(Object arg);
    public delegate void C2000EventDelegate(String text);

    //преобразование сообщения в текст или байты
    interface IC2000PRN
    {
        String ToC2000PRN(Message _msg);
        Byte[] ToBytes(String text);
    }
}
