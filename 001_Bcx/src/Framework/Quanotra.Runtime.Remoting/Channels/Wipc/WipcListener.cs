/*
 * A hidden native window that receives WM_COPYDATA messages and publishes their text as an
 * observable stream. Factory methods choose how the copied bytes are decoded: UTF-8, UTF-16 or
 * ANSI. The window handle is created in the constructor, so it belongs to the constructing thread,
 * and messages arrive only while that thread pumps messages. Dispose completes all subscribers and
 * destroys the window.
 */
using System;
using System.Reactive.Subjects;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

using Quanotra.Diagnostics;
using Quanotra.Win32;

namespace Quanotra.Runtime.Remoting.Channels.Wipc
{
    public abstract class WipcListener : NativeWindow,
                                         IObservable<WipcMessage>,
                                         IDisposable
    {
        /// <summary>
        /// Every subscriber shares this subject. OnNext is called on the window's thread, from
        /// within WndProc.
        /// </summary>
        private readonly            ISubject<WipcMessage>       receivedMessages    = new Subject<WipcMessage> ();

        public static WipcListener  Ansi                ()
        {
            return new AnsiListener();
        }


        public static WipcListener  Unicode             ()
        {
            return new UnicodeListener();
        }


        public static WipcListener  Utf8                ()
        {
            return new Utf8Listener ();
        }


        public IDisposable          Subscribe           (IObserver<WipcMessage> observer)
        {
            return this.receivedMessages.Subscribe (observer);
        }

        protected abstract string   Marshal             (Win32Native.COPYDATASTRUCT cds);

        protected                   WipcListener        ()
        {
            // A default CreateParams gives a window without a parent or styles; all it offers is a
            // handle to which other processes can send messages.
            this.CreateHandle (new CreateParams ());
        }


        public void                 Dispose             ()
        {
            // Completing first lets subscribers finish before the handle they send replies to is
            // destroyed.
            this.receivedMessages.OnCompleted ();
            this.DestroyHandle ();
        }


        private static class Constants
        {
            public const int WM_COPYDATA        = 0x4A;
        }


        private class Utf8Listener : WipcListener
        {
            public Utf8Listener()
            {
            }


            protected override string Marshal(Win32Native.COPYDATASTRUCT cds)
            {
                // cbData counts a trailing terminator byte that is dropped. Example: "hello" sent
                // with its terminator has cbData 6, and 5 bytes are decoded. A cbData of 0 gives a
                // negative length and throws; OnCopyData catches it.
                var messageBytes = new byte[cds.cbData - 1];
                System.Runtime.InteropServices.Marshal.Copy (cds.lpData, messageBytes, 0, messageBytes.Length);
                return Encoding.UTF8.GetString (messageBytes);
            }
        }


        private class UnicodeListener : WipcListener
        {
            public UnicodeListener()
            {
            }


            protected override string Marshal(Win32Native.COPYDATASTRUCT cds)
            {
                // A UTF-16 terminator is two bytes. Example: "hi" arrives as 6 bytes and 4 are
                // decoded.
                var messageBytes = new byte[cds.cbData - 2];
                System.Runtime.InteropServices.Marshal.Copy (cds.lpData, messageBytes, 0, messageBytes.Length);
                return Encoding.Unicode.GetString (messageBytes);
            }
        }


        private class AnsiListener : WipcListener
        {
            public AnsiListener()
            {
            }


            protected override string Marshal(Win32Native.COPYDATASTRUCT cds)
            {
                // The terminating byte is again left out of the length passed to PtrToStringAnsi.
                return System.Runtime.InteropServices.Marshal.PtrToStringAnsi (cds.lpData, cds.cbData - 1);
            }
        }


        protected override void     WndProc             (ref Message m)
        {
            if (m.Msg == Constants.WM_COPYDATA)
            {
                this.OnCopyData (m.WParam, m.LParam);
                // Returning 1 tells the sender the copy was handled. Other messages get default
                // window handling.
                m.Result = new IntPtr (1);
                return;
            }

            base.WndProc (ref m);
        }


        /// <summary>
        /// The message data is only valid during this call, so the string is fully copied out
        /// before OnNext.
        /// </summary>
        private void                OnCopyData          (IntPtr sender, IntPtr data)
        {
            try
            {
                var cds     = (Win32Native.COPYDATASTRUCT) System.Runtime.InteropServices.Marshal.PtrToStructure (data, typeof (Win32Native.COPYDATASTRUCT));
                var message = new WipcMessage (sender, this.Marshal (cds));

                this.receivedMessages.OnNext (message);
            }
            catch (Exception e)
            {
                // A failed decode or subscriber exception is traced and dropped, so a bad message
                // cannot break the window procedure.
                TraceMT.WriteLine (e);
            }
        }
    }

    /// <summary>
    /// Describes a message sent via (and readily marshalled from) WIPC.
    /// </summary>
    [Serializable]
    public struct WipcMessage
    {
        public              WipcMessage     (IntPtr sender, string data)
        {
            this.Sender = sender;
            this.Data   = data;
        }


        public IntPtr       Sender          { get; }
        public string       Data            { get; }


        public override string ToString()
        {
            // IntPtr supports hex formatting, so the sender handle prints as at least eight hex
            // digits.
            return $"[{this.Sender:X8}] {this.Data}";
        }
    }
}
