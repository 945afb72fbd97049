/*
 * Talks to the touch panel over a serial line using framed exchanges that are each answered by an
 * acknowledge byte. Frames built by SendAndAck and WriteFile hold a control byte, a little-endian
 * 16-bit payload length, the payload and a little-endian 16-bit CRC. Open starts a background loop
 * that polls the panel through Read, decodes replies and raises PanelTouched. All exchanges share
 * one serial port and one send buffer, so each one runs under _portMutex. The WithMutex and
 * blocking flags skip that lock when the caller already holds it.
 */
using NLog;
using System;
using System.Threading.Tasks;

namespace OBNELIN.ScanfieldCalibrator.Device
{
    /// <summary>
    /// One decoded panel message; which fields are filled depends on Cmd, as set in DecodeMessage.
    /// </summary>
    public class ReceivedMsg
    {
        public string Cmd;
        public int ID;
        public int Value1;
        public string Value2;
    };

    public class UsbProtocol
    {
        static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        public event EventHandler<ReceivedMsg> PanelTouched;

        /// <summary>
        /// A reply frame whose payload length reaches this value tells Read that another frame
        /// follows.
        /// </summary>
        private const int _maxPacketSize = 2042;

        private System.IO.Ports.SerialPort _serialPort = null;
        private readonly System.Threading.Mutex _portMutex = new System.Threading.Mutex();
        /// <summary>
        /// Shared by the senders and by Read's poll request, which is one reason access goes
        /// through _portMutex.
        /// </summary>
        private readonly System.IO.MemoryStream _sendBuffer = new System.IO.MemoryStream(_maxPacketSize);
        /// <summary>
        /// Collects the payloads of every frame of one reply before DecodeMessage parses them.
        /// </summary>
        private readonly System.IO.MemoryStream _receiveBuffer = new System.IO.MemoryStream(_maxPacketSize);
        private bool _forceClose = false;
        private Task _readTask = null;

        public UsbProtocol()
        {
        }


        public void Open(string serialName)
        {
            // Each ReadByte waits at most 100 ms and then throws TimeoutException.
            _serialPort = new System.IO.Ports.SerialPort
            {
                PortName = serialName,
                BaudRate = 9600,
                Parity = System.IO.Ports.Parity.None,
                StopBits = System.IO.Ports.StopBits.One,
                DataBits = 8,
                Handshake = System.IO.Ports.Handshake.None,
                ReadTimeout = 100,
                WriteTimeout = 100
            };
            _serialPort.Open();

            _forceClose = false;

            // poll the touch display and dispatch the received touch messages
            _readTask = Task.Run(() =>
                      {
                          // One instance is reused for every message, so its fields are
                          // overwritten by the next successful read and handlers must copy
                          // whatever they keep.
                          var receivedMsg = new ReceivedMsg();
                          while (!_forceClose)
                          {
                              try
                              {
                                  // Read throws a plain Exception on protocol or CRC errors and
                                  // TimeoutException when a byte is late. The filter below matches
                                  // the type exactly, so any other exception type ends the task.
                                  if (Read(receivedMsg))
                                  {
                                      // Only commands starting with "TQ" or "VS" reach
                                      // subscribers, and the event is raised on this background
                                      // task, not on the thread that called Open.
                                      if (receivedMsg.Cmd.StartsWith("TQ") || receivedMsg.Cmd.StartsWith("VS"))
                                      {
                                          PanelTouched?.Invoke(this, receivedMsg);
                                      }
                                      else
                                      {
                                          _logger.Warn($"#{receivedMsg.Cmd} unexpected message received {receivedMsg.Value1} {receivedMsg.Value2}");
                                      }
                                  }
                              }
                              // A timeout or a protocol or CRC error spoils this exchange only and polling
                              // goes on. A lost port still ends the loop; the connection timer then opens
                              // the port again.
                              catch (Exception e) when (e is TimeoutException || e.GetType() == typeof(Exception))
                              {
                                  _logger.Warn($"touch display exchange failed: {e.Message}");
                              }
                              // Read has released the mutex by now, so SendAndAck and WriteFile
                              // can take the port during this pause.
                              System.Threading.Thread.Sleep(100);
                          }
                      });
        }

        public void Close()
        {
            _forceClose = true;
            // Requires an earlier Open, otherwise _readTask is null. The flag is checked once per
            // pass, so waiting can last one exchange plus the 100 ms pause. If the loop ended with
            // an exception, Wait rethrows it wrapped in an AggregateException.
            _readTask.Wait();
            _serialPort.Close();
        }

        /// <summary>
        /// Sends one command frame and requires an ACK reply. WithMutex false is for callers that
        /// already hold _portMutex, such as SendAndReceiveSync.
        /// </summary>
        public void SendAndAck(string cmd, bool WithMutex = true)
        {
            if(WithMutex)
            {
                _portMutex.WaitOne();
            }
            try
            {
                // Encoding.Unicode is UTF-16 little-endian, so "AB" gives a 4-byte payload and a
                // 9-byte frame: 0x13, 0x04, 0x00, four payload bytes and two CRC bytes.
                byte[] cmdByte = System.Text.Encoding.Unicode.GetBytes(cmd);

                _sendBuffer.SetLength(0);
                _sendBuffer.WriteByte(0x13);    // DC3, Device control
                _sendBuffer.WriteByte((byte)(cmdByte.Length & 0xFF));     // DLE low
                _sendBuffer.WriteByte((byte)((cmdByte.Length >> 8) & 0xFF));     // DLE high
                _sendBuffer.Write(cmdByte, 0, cmdByte.Length);
                // The CRC covers the control byte and the length bytes as well as the payload.
                // GetBuffer is paired with the written length because its array may be longer.
                int CRC = ComputeCRC(_sendBuffer.GetBuffer(), (int)_sendBuffer.Length);
                _sendBuffer.WriteByte((byte)(CRC & 0xFF));
                _sendBuffer.WriteByte((byte)((CRC >> 8) & 0xFF));

                _serialPort.Write(_sendBuffer.GetBuffer(), 0, (int)_sendBuffer.Length);

                // Any byte other than ACK throws a plain Exception, and a missing reply throws
                // TimeoutException after 100 ms.
                if (_serialPort.ReadByte() != 0x06)    // ACK = 0x06
                {
                    throw new System.Exception("SmallProtocoll violation on send buffer request ACK");
                }
            }
            finally
            {
                if(WithMutex)
                {
                    _portMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Uploads data as the panel file fileName: an open command, then acknowledged chunks of up
        /// to 2000 bytes, then a close command. The open and close commands lock the port on their
        /// own inside SendAndAck, so this method locks only the chunk loop.
        /// </summary>
        public void WriteFile(string fileName, byte[] data, bool WithMutex = true)
        {
            SendAndAck($"#FWO <{fileName}>,0,1,{data.Length}\n");

            if(WithMutex)
            {
                _portMutex.WaitOne();
            }

            var length = data.Length;
            int packet = 0;
            try
            {
                while (length > 0)
                {
                    _sendBuffer.SetLength(0);
                    _sendBuffer.WriteByte(0x13);    // DC3, Device control
                    // For example, 4500 bytes go out as 2000, 2000 and 500. With the 10-byte
                    // prefix "#FWD 2000," the payload is 2012 bytes and the frame 2017, below
                    // _maxPacketSize.
                    var chunkLength = Math.Min(2000, length);

                    string cmd = $"#FWD {chunkLength},";

                    // Unlike SendAndAck, the prefix is UTF-8, one byte per character, matching the
                    // raw file bytes it precedes.
                    var prefixBytes = System.Text.Encoding.UTF8.GetBytes(cmd);
                    var payloadLength = prefixBytes.Length + chunkLength + 2;

                    _sendBuffer.WriteByte((byte)(payloadLength & 0xFF));     // length low
                    _sendBuffer.WriteByte((byte)((payloadLength >> 8) & 0xFF));     // length high

                    _sendBuffer.Write(prefixBytes, 0, prefixBytes.Length);
                    // Offset of the next unsent byte, since length counts what is still left.
                    var startCopy = data.Length - length;
                    for (int i = startCopy; i < startCopy + chunkLength; ++i)
                    {
                        _sendBuffer.WriteByte(data[i]);
                    }
                    _sendBuffer.WriteByte(0x0D);
                    _sendBuffer.WriteByte(0x0A);


                    var CRC = ComputeCRC(_sendBuffer.GetBuffer(), (int)_sendBuffer.Length);
                    _sendBuffer.WriteByte((byte)(CRC & 0xFF));
                    _sendBuffer.WriteByte((byte)((CRC >> 8) & 0xFF));

                    _serialPort.Write(_sendBuffer.GetBuffer(), 0, (int)_sendBuffer.Length);

                    // After ACK the next chunk follows. After NAK the same chunk is resent after
                    // 100 ms, and any other byte resends it without the pause. Empty data sends no
                    // chunk at all.
                    var ack = (byte)_serialPort.ReadByte();
                    // ACK (6) or NAK(21, 0x15)
                    if (ack == 06)
                    {
                        length -= chunkLength;
                        packet++;
                    }
                    else if (ack == 0x15)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                if(WithMutex)
                {
                    _portMutex.ReleaseMutex();
                }
            }
            SendAndAck("#FWC\n");
        }

        /// <summary>
        /// send a command and wiat message in 1s max
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public ReceivedMsg SendAndReceiveSync(string cmd)
        {
            // The lock is held across both the send and the polling, so the background loop cannot
            // consume the reply in between.
            _portMutex.WaitOne();
            try
            {
                SendAndAck(cmd, false);
                var msg = new ReceivedMsg();
                // Read runs up to 101 times with 100 pauses of 10 ms, about one second plus the
                // exchanges. If nothing arrives, msg keeps its defaults: Cmd null, ID and values
                // 0.
                for (int i = 100; !Read(msg, false) && i > 0; i--)
                {
                    System.Threading.Thread.Sleep(10);
                }
                return msg;
            }
            finally
            {
                _portMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Polls the panel for pending output. It returns true with receivedMsg filled when the
        /// reply carried a payload, and false when the panel had nothing to send. blocking controls
        /// only whether this call takes _portMutex.
        /// </summary>
        private bool Read(ReceivedMsg receivedMsg, bool blocking = true)
        {
            if (blocking)
            {
                _portMutex.WaitOne();
            }
            _receiveBuffer.SetLength(0);
            var buffer = new byte[_maxPacketSize];
            var bufferLength = 0;
            try
            {
                int bufferSize;
                do
                {
                    // The poll request reuses _sendBuffer, which is why this must run under the
                    // mutex.
                    _sendBuffer.SetLength(0);

                    _sendBuffer.WriteByte(0x14); // Device control
                    _sendBuffer.WriteByte(0x01); // length low
                    _sendBuffer.WriteByte(0x00); // length high
                    _sendBuffer.WriteByte(0x53); // 'S'
                    _sendBuffer.WriteByte(0x30); // '0'
                    _sendBuffer.WriteByte(0x08);

                    // The panel speaks only when asked, so bytes still waiting here are what is left
                    // of an exchange that failed or timed out.
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(_sendBuffer.GetBuffer(), 0, (int)_sendBuffer.Length);
                    if (_serialPort.ReadByte() != 0x06) // ACK
                    {
                        throw new Exception("SmallProtocol violation on send buffer request ACK");
                    }

                    // buffer keeps this frame's header and payload for the CRC check, while
                    // _receiveBuffer gets only the payload.
                    buffer[bufferLength++] = (byte)_serialPort.ReadByte();  // Device control (1)
                    if (buffer[0] != 0x13)
                    {
                        throw new Exception("SmallProtocol violation on send buffer request DC1");
                    }

                    buffer[bufferLength] = (byte)_serialPort.ReadByte();  // length low
                    bufferLength++;
                    buffer[bufferLength] = (byte)_serialPort.ReadByte();  //length high
                    bufferLength++;

                    // Little-endian length, so the bytes 0x0A, 0x00 mean 10 payload bytes.
                    bufferSize = (buffer[2] << 8) | buffer[1];
                    // Room for the header and the whole payload, which reaches the maximum packet
                    // size when more frames follow.
                    Array.Resize(ref buffer, bufferLength + bufferSize);
                    for (int i = 0; i < bufferSize; i++)
                    {
                        buffer[bufferLength] = (byte)_serialPort.ReadByte();  // data
                        _receiveBuffer.WriteByte(buffer[bufferLength]);

                        bufferLength++;
                    }

                    var crcReceived = _serialPort.ReadByte();
                    crcReceived |= _serialPort.ReadByte() << 8;

                    // An empty reply frame is accepted without a CRC check, but its two CRC bytes
                    // are still read so the next exchange starts aligned.
                    if (bufferSize > 0)
                    {
                        var CRC = ComputeCRC(buffer, bufferLength);

                        if (CRC != crcReceived)
                        {
                            throw new Exception($"protocol violation, computed CRC {CRC} and received CRC {crcReceived} are different");
                        }
                    }

                    // Reset so the next frame is stored from index 0, while its payload is
                    // appended after the earlier ones in _receiveBuffer.
                    bufferLength = 0;
                } while (bufferSize >= _maxPacketSize);

                if (_receiveBuffer.Length > 0)
                {
                    DecodeMessage(receivedMsg);
                    return true;
                }
                return false;
            }
            finally
            {
                if (blocking)
                {
                    _portMutex.ReleaseMutex();
                }
            }
        }

        /// <summary>
        /// Checksum over the first length bytes of msg. It starts at 0xFFFF, and for each byte it
        /// swaps the two halves, XORs in the byte, then applies three shift-and-XOR steps masked to
        /// 16 bits. Senders append the result low byte first.
        /// </summary>
        private static int ComputeCRC(byte[] msg, int length)
        {
            int CRC = 0xFFFF;

            while (length-- > 0)
            {
                CRC = (((CRC >> 8) & 0xFF) | (((CRC) << 8) & 0xFF00)); // word swap first
                CRC ^= msg[0];
                CRC ^= (((CRC & 0xFF) >> 4) & 0x0FFF);
                CRC ^= (((CRC) << 12) & 0xFFFF);
                CRC ^= (((CRC & 0xFF) << 5) & 0xFFE0);

                // Slicing keeps the current byte at msg[0]; on an array each range creates a new
                // array.
                msg = msg[1..];
            }
            return CRC;
        }


        /// <summary>
        /// Every field is reset first, so commands other than TQ* and VSA come back with only Cmd
        /// set.
        /// </summary>
        private void DecodeMessage(ReceivedMsg receivedMsg)
        {
            receivedMsg.Cmd = "";
            receivedMsg.ID = 0;
            receivedMsg.Value1 = 0;
            receivedMsg.Value2 = "";

            var commandBuffer = new byte[3];

            // The first payload byte is skipped, and the next three bytes form Cmd.
            _receiveBuffer.Seek(1, System.IO.SeekOrigin.Begin);

            _receiveBuffer.Read(commandBuffer, 0, 3);
            receivedMsg.Cmd = System.Text.Encoding.UTF8.GetString(commandBuffer);

            if (receivedMsg.Cmd.StartsWith("TQ"))
            {
                using var r = new System.IO.BinaryReader(_receiveBuffer, System.Text.Encoding.UTF8, true);

                // BinaryReader reads little-endian 16-bit values, and leaveOpen true keeps
                // _receiveBuffer usable after the reader is disposed.
                receivedMsg.ID = r.ReadInt16();
                receivedMsg.Value1 = r.ReadInt16();
            }
            else if (receivedMsg.Cmd == "VSA")
            {
                using var r = new System.IO.BinaryReader(_receiveBuffer, System.Text.Encoding.UTF8, true);

                receivedMsg.ID = r.ReadInt16();
                receivedMsg.Value1 = r.ReadInt16();

                using var sr = new System.IO.StreamReader(_receiveBuffer, System.Text.Encoding.UTF8, true, 1024, true);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < receivedMsg.Value1; ++i)
                {
                    sb.Append((char)sr.Read());
                }
                receivedMsg.Value2 = sb.ToString();
            }
        }
    }
}
