/*
 * Tests the device protocol by wiring one RFDevice, one Laser and one MySerialPort together and
 * recording every raised event as a string in log, so each test compares log with the expected
 * event sequence. Replies are built with Reply, which frames the payload through
 * MySerialPort.SendBytes_DLE_CRC and then feeds the bytes one at a time into
 * RFDevice.ProtocolBuilder. Laser replies reach the Laser through ParseLaserRequest. One test
 * opens a pseudo-terminal so that the bytes Laser writes through a real open port can be read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xunit;

namespace MEASapp.Tests
{
    /// <summary>
    /// Drives RFDevice, Laser and MySerialPort as MainWindow.Window_Initialized joins them; every
    /// event the window would handle is written to log.
    /// </summary>
    public class RFDeviceTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts with a fresh port,
        /// laser, device and empty log.
        /// </summary>
        MySerialPort Port = new MySerialPort(115200);
        Laser _laser = new Laser();
        RFDevice dalnomer = new RFDevice();
        List<string> log = new List<string>();

        public RFDeviceTests()
        {
            dalnomer.OnStatusUpdate += status => log.Add("status " + status[0]);
            dalnomer.onReadyStatus += () => log.Add("ready");
            dalnomer.OnDistanceUpdate += dst => log.Add("distance " + dst);
            dalnomer.UpdateDstAndTime += (dst, time) => log.Add("distance " + dst + " time " + time);
            // Laser replies are parsed by the Laser itself, which reports back through
            // UpdateDisplay.
            dalnomer.ParseLaserRequest += _laser.ParseLaser;
            dalnomer.OnRefreshLable += value => log.Add("lable " + value);
            dalnomer.showStob += distances => log.Add("strob " + String.Join(" ", distances));
            dalnomer.showError += () => log.Add("error");
            dalnomer.onStopEstimate += () => log.Add("stop");
            dalnomer.RepeatEstimateHandleEvent += value => log.Add("repeat " + value);
            _laser.UpdateDisplay += (isOn, voltage) => log.Add("laser " + isOn + " " + voltage);
        }

        static byte[] B(params byte[] bytes) => bytes;

        /// <summary>
        /// Passes bytes to ProtocolBuilder one at a time, so framing and unescaping are tested byte
        /// by byte.
        /// </summary>
        void Feed(params byte[] bytes)
        {
            foreach (byte item in bytes)
                dalnomer.ProtocolBuilder(item);
        }

        // The device's reply 08, head, the floats' bytes, framed by a port that is not open.
        void Reply(byte[] head, params float[] values)
        {
            List<byte> frame = new List<byte> { 0x08 };
            frame.AddRange(head);
            foreach (float value in values)
                frame.AddRange(BitConverter.GetBytes(value));
            // SendBytes_DLE_CRC rewrites the list in place even on a closed port, adding the start
            // byte, escapes, check bytes and end byte. The next line therefore feeds the framed
            // bytes.
            new MySerialPort(115200).SendBytes_DLE_CRC(frame);
            Feed(frame.ToArray());
        }

        [Fact]
        public void Status_reply_is_handed_on_and_distance_ready_raises_ready()
        {
            Reply(B(0x01, 0x01, 0x00));
            Reply(B(0x01, 0x00, 0x00));
            // A status reply whose first byte is 1 raises both status and ready. With 0 it raises
            // only status.
            Assert.Equal(new[] { "status 1", "ready", "status 0" }, log);
        }

        [Fact]
        public void Distance_reply_reads_the_float_after_the_command()
        {
            Reply(B(0x04), 12.75f);
            Assert.Equal(new[] { "distance " + 12.75f }, log);
        }

        [Theory]
        [InlineData(0x0C)]
        [InlineData(0x0F)]
        public void Measure_time_and_power_replies_give_distance_and_time(byte cmd)
        {
            // The first float is the time and the second is the distance, so 2.5f and 7.25f log
            // distance 7.25 and time 2.5.
            Reply(B(cmd), 2.5f, 7.25f);
            Assert.Equal(new[] { "distance " + 7.25f + " time " + 2.5f }, log);
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern int read(int fd, byte[] buf, int count);

        [Fact]
        public async Task Laser_keeps_the_reported_state_and_sends_its_frames()
        {
            // The flags value is passed to posix_openpt unchanged. grantpt and unlockpt must
            // succeed before ptsname gives a slave path that the port can open.
            int master = posix_openpt(0x102);
            grantpt(master);
            unlockpt(master);
            Port.PortName = Marshal.PtrToStringAnsi(ptsname(master));
            Port.Open();
            try
            {
                Reply(B(0x08, 0x01), 4.5f);
                Assert.True(_laser.isOn);
                Assert.Equal(4.5f, _laser.Voltage);
                // Each DoTurnLaser follows a reply that set isOn, so the frames it sends depend on
                // the state the laser last reported.
                _laser.DoTurnLaser(Port);
                Reply(B(0x08, 0x00), 0f);
                Assert.False(_laser.isOn);
                _laser.DoTurnLaser(Port);
                _laser.AdjustVoltage(Port, false);
                _laser.AdjustVoltage(Port, true);
                _laser.GetStatus(Port);

                // These are five six-byte frames, in the same order as the five sending calls
                // above.
                byte[] expected = {
                    0x24, 0x08, 0x08, 0x03, 0xb1, 0x3b,
                    0x24, 0x08, 0x08, 0x04, 0x32, 0x3b,
                    0x24, 0x08, 0x08, 0x01, 0x0d, 0x3b,
                    0x24, 0x08, 0x08, 0x02, 0xef, 0x3b,
                    0x24, 0x08, 0x08, 0x00, 0x53, 0x3b };
                List<byte> written = new List<byte>();
                Task reading = Task.Run(() =>
                {
                    byte[] buf = new byte[64];
                    // Reads from the master until the full expected length has arrived, because
                    // one read may return only part of the writes.
                    while (written.Count < expected.Length)
                        written.AddRange(buf.Take(read(master, buf, buf.Length)));
                });
                // If the bytes never arrive, the test fails after five seconds instead of hanging.
                Assert.Same(reading, await Task.WhenAny(reading, Task.Delay(5000)));
                Assert.Equal(expected, written);
                Assert.Equal(new[] { "laser True " + 4.5f, "laser False " + 0f }, log);
            }
            finally
            {
                Port.Dispose();
            }
        }

        [Fact]
        public void Repeat_command_is_framed_and_its_replies_reach_the_chart()
        {
            List<byte> test_b = new List<byte>() { 0x08, 0x0b, 0xcd, 0xcc, 0xcc, 0x3d };
            test_b.AddRange(BitConverter.GetBytes(36));
            Port.SendBytes_DLE_CRC(test_b);
            // This shows the framing in place: 0x24 inside the payload becomes 0x2f 0xdb, and
            // check bytes plus 0x3b are appended.
            Assert.Equal(new byte[] { 0x24, 0x08, 0x0b, 0xcd, 0xcc, 0xcc, 0x3d, 0x2f, 0xdb, 0x00, 0x00, 0x00, 0x88, 0x3b }, test_b);

            Reply(B(0x0B), 3.25f);
            Assert.Equal(new[] { "repeat " + 3.25f }, log);
        }

        [Theory]
        [InlineData(0x0A)]
        [InlineData(0x20)]
        public void Temperature_and_print_format_replies_refresh_the_lable(byte cmd)
        {
            Reply(B(cmd), 21.5f);
            Assert.Equal(new[] { "lable " + 21.5f }, log);
        }

        [Fact]
        public void Strob_reply_gives_three_distances_in_order()
        {
            Reply(B(0x3F), 1.5f, 2.25f, 3.75f);
            Assert.Equal(new[] { "strob " + String.Join(" ", new[] { 1.5f, 2.25f, 3.75f }) }, log);
        }

        [Theory]
        [InlineData(0xAB, "stop")]
        [InlineData(0x80, "error")]
        public void Stop_and_error_replies_raise_their_events(byte cmd, string evt)
        {
            Reply(B(cmd));
            Assert.Equal(new[] { evt }, log);
        }

        [Fact]
        public void Builder_unescapes_restarts_and_ignores_stray_ends_and_unknown_commands()
        {
            // The escaped pair 0x2f 0xdb decodes to the byte 0x24, so the float read from it has
            // 0x24 as its first byte.
            Feed(0x24, 0x08, 0x0A, 0x2f, 0xdb, 0x00, 0x00, 0x00, 0x3b);
            // A second 0x24 in the middle of a frame restarts the frame, so the partial distance
            // reply logs nothing.
            Feed(0x24, 0x08, 0x04, 0x11, 0x24, 0x08, 0x0A, 0x00, 0x00, 0x80, 0x3f, 0x3b);
            Feed(0x3b);
            // A stray end byte and an unknown command 0x55 add nothing to the log.
            Feed(0x24, 0x08, 0x55, 0x3b);
            Assert.Equal(new[] { "lable " + BitConverter.ToSingle(B(0x24, 0, 0, 0), 0), "lable " + 1f }, log);
        }

        [Fact]
        public void Send_on_a_closed_port_returns_1()
        {
            // SendBytes returns 1 when the port has never been opened.
            Assert.Equal(1, Port.SendBytes(B(0x24, 0x08, 0x01, 0x28, 0x3B), 5));
        }
    }
}
