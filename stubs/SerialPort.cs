// Stand-in for System.IO.Ports.SerialPort, used off Windows only: Mono's cannot open a pty and
// never raises DataReceived. Open opens PortName as a file (a tty such as a pty); a background
// reader keeps what arrives and raises DataReceived on a pool thread, as the real port does.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    class SerialDataReceivedEventArgs : EventArgs
    {
    }

    delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    class SerialPort : Component
    {
        private readonly StringBuilder received = new StringBuilder();
        private FileStream stream;

        public SerialPort(string portName)
        {
            PortName = portName;
        }

        public SerialPort(IContainer container)
        {
            container.Add(this);
        }

        public event SerialDataReceivedEventHandler DataReceived;

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }

        public bool IsOpen
        {
            get { return stream != null; }
        }

        /// <summary>The machine's serial device files.</summary>
        public static string[] GetPortNames()
        {
            return Directory.GetFiles("/dev", "ttyS*").Concat(Directory.GetFiles("/dev", "ttyUSB*")).ToArray();
        }

        public void Open()
        {
            stream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite);
            new Thread(Read) { IsBackground = true }.Start();
        }

        /// <summary>Returns what has arrived so far as ASCII text and empties it.</summary>
        public string ReadExisting()
        {
            lock (received)
            {
                string text = received.ToString();
                received.Clear();
                return text;
            }
        }

        private void Read()
        {
            byte[] buffer = new byte[4096];
            try
            {
                int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (received)
                    {
                        received.Append(Encoding.ASCII.GetString(buffer, 0, count));
                    }
                    ThreadPool.QueueUserWorkItem(state => DataReceived?.Invoke(this, new SerialDataReceivedEventArgs()));
                }
            }
            catch (IOException)
            {
                // The line's other end has gone away.
            }
        }
    }
}
