/*
 * Unregisters a remoting channel. On Mono under Windows NT, an IPC channel that receives requests
 * gets one extra step after it is unregistered: a client connects once to its named pipe and
 * closes again at once. On other runtimes or channel kinds this is a plain
 * ChannelServices.UnregisterChannel.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using Quanotra.Win32;

namespace Quanotra.Runtime.Remoting.Channels
{
    public static class ChannelServicesEx
    {
        public static void UnregisterChannel(IChannel channel)
        {
            if ((Platform.Mono) && (Platform.WinNT) && (channel is IpcChannel) && (channel is IChannelReceiver))
            {
                // The URLs are read before unregistering because the channel's receiver is no
                // longer used afterwards.
                var urls = (channel as IChannelReceiver).GetUrlsForUri(string.Empty);

                ChannelServices.UnregisterChannel(channel);

                if (urls.Length > 0)
                {
                    var pipeName = urls[0].Substring(6).TrimEnd('/');

                    // Opens the pipe for reading and disposes the handle at once without reading
                    // anything. Only the connection itself matters here.
                    using (Win32Native.CreateFile(@"\\.\pipe\" + pipeName, Constants.GenericRead, FileShare.Read, IntPtr.Zero, FileMode.Open, Constants.FileAttributeNormal, IntPtr.Zero))
                    {
                    }
                }
            }
            else
            {
                ChannelServices.UnregisterChannel(channel);
            }
        }


        private static class Constants
        {
            public const int GenericRead         = unchecked((int) 0x80000000);
            public const int FileAttributeNormal = 0x80;
        }
    }
}
