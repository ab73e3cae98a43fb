    /*
     * Wraps SerialPort with 8 data bits, one stop bit, no parity and a one second read timeout,
     * sends raw or framed packets, and passes each received byte separately to OneByteRecived.
     * Open closes any current connection before it opens a port by name, and it shows a message
     * box when it fails. SendBytes_DLE_CRC appends a checksum byte, escapes marker bytes and wraps
     * the result between 0x24 and 0x3b; RFDevice.ProtocolBuilder takes this framing apart. The
     * send methods turn the two exception types they catch into status codes.
     */
    using System;
    using System.Windows;
    using System.Collections.Generic;
    using System.IO.Ports;

    namespace MEASapp
    {
        public class MySerialPort : SerialPort
        {
            /// <summary>
            /// Raised from the DataReceived handler, which SerialPort runs on a worker thread, so
            /// subscribers that touch WPF controls must marshal to the UI thread.
            /// </summary>
            public event _OneByteRecived OneByteRecived;

            public string[] PortsList;
            /// <summary>
            /// Bytes that must not appear raw inside a framed packet. Each one is sent as 0x2f
            /// followed by its bitwise complement.
            /// </summary>
            private byte[] ConflictBytes = new byte[] { 0x24, 0x2f, 0x3b };

            private bool isOpen;

            //Создание объекта и первоначальная настройка
            public MySerialPort(int BaudRate)
            {
                this.BaudRate = BaudRate;
                DataBits = 8;
                StopBits = StopBits.One;
                Parity = Parity.None;
                ReadTimeout = 1000;
                DataReceived += new SerialDataReceivedEventHandler(SerialPort_DataReceived);
                isOpen = false;
            }
            //Закрывает порт
            public new void Close()
            {
                // base.Close is skipped when the port is not open. isOpen is cleared in every
                // case, including after an IOException has been reported in a message box.
                if (IsOpen)
                {
                    try
                    {
                        base.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        MessageBox.Show("Порт указан в недопустимом состоянии");
                    }

                }

                isOpen = false;
            }
            //Открывает порт с определенным именем
            public int Open(string PortName)
            {
                // Closing first lets the same object switch ports, because SerialPort does not
                // allow PortName to change while the port is open.
                Close();
                this.PortName = PortName;

                try
                {
                    base.Open();
                    isOpen = true;
                }
                catch (System.UnauthorizedAccessException) { MessageBox.Show("Запрещен доступ к порту"); return 1; }
                catch (System.InvalidOperationException) { MessageBox.Show("Указанный порт уже открыт"); return 1; }
                catch (System.IO.IOException) { MessageBox.Show("Порт указан в недопустимом состоянии."); return 1; }

                // Returns 0 on success and 1 for each of the three handled failures. Other
                // exception types are not caught here.
                return 0;
            }
            //Вычисление CRC
            private byte crc_bits(byte data)
            {
                // The result is the XOR of one fixed constant for each set bit of data, so an
                // input of 0 gives 0.
                byte output_data = 0;
                if ((data & 1) > 0) { output_data ^= 0x5E; }
                if ((data & 2) > 0) { output_data ^= 0xBC; }
                if ((data & 4) > 0) { output_data ^= 0x61; }
                if ((data & 8) > 0) { output_data ^= 0xC2; }
                if ((data & 16) > 0) { output_data ^= 0x9D; }
                if ((data & 32) > 0) { output_data ^= 0x23; }
                if ((data & 64) > 0) { output_data ^= 0x46; }
                if ((data & 128) > 0) { output_data ^= 0x8C; }

                return output_data;
            }
            private byte dallas_crc8(List<Byte> data)
            {
                byte crc = 0;
                foreach (byte b in data)
                {
                    // Each byte is XORed with the running value before it is mapped, and an empty
                    // list yields 0.
                    crc = crc_bits((byte)(b ^ crc));
                }
                return crc;
            }
            //Отправка пакета в DLE формате
            public int SendBytes_DLE_CRC(List<byte> buffer)
            {
                int status = 0x0d;  //Статус 13 - нет ошибки

                // The caller's list is changed in place. The checksum covers the unescaped
                // payload, and it is escaped below like any other byte if it equals a marker.
                buffer.Add(dallas_crc8(buffer));

                //Преобразование в пакет с DLE-заголовком
                for (int i = buffer.Count - 1; i >= 0; i--)
                {
                    for (int k = 0; k < ConflictBytes.Length; k++)
                        if (buffer[i] == ConflictBytes[k])
                        {
                            byte tmp = (byte)(~buffer[i]);
                            buffer[i] = 0x2f;
                            buffer.Insert(i + 1, tmp);
                            break;
                        }
                }
                // The markers are added after escaping, so they are the only raw 0x24 and 0x3b
                // bytes in the packet.
                buffer.Insert(0, 0x24);
                buffer.Add(0x3b);

                //Отправка пакета с обработакой возможных исключений
                try
                {
                    // Status is 0 when the write succeeds, 1 on InvalidOperationException, such as
                    // when the port is not open, and 2 when the write times out.
                    Write(buffer.ToArray(), 0, buffer.Count);
                    status = 0;
                }
                catch (System.InvalidOperationException) { status = 1; }
                catch (TimeoutException) { status = 2; }

                return status;
            }
            //Отправка пакета без заголовка
            public int SendBytes(byte[] buffer, int count)
            {
                int status = 0x0d;

                try
                {
                    // Sends the first count bytes exactly as given, with no checksum, escaping or
                    // markers added. Laser passes complete six-byte frames here.
                    Write(buffer, 0, count);
                    status = 0;
                }
                catch (System.InvalidOperationException) { status = 1; }
                catch (TimeoutException) { status = 2; }

                return status;
            }
            //Получение байтов
            void SerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
            {
                SerialPort sp = (SerialPort)sender;

                try
                {
                    // Only the bytes counted on entry are read, and they are forwarded in arrival
                    // order. Bytes that arrive during the loop are left for a later call.
                    int length = sp.BytesToRead;
                    for (int i = 0; i < length; i++)
                    {
                        byte tmp = (byte)sp.ReadByte();
                        if (OneByteRecived != null)
                            OneByteRecived(tmp);
                    }
                }
                //Обработка когда порт еще не успели подключить
                catch (System.InvalidOperationException) { MessageBox.Show("Указанный порт не открыт"); }
                catch (TimeoutException) { MessageBox.Show("Операция не была завершена до истечения срока ожидания"); }
            }
            //Вывод пакета данных
            private void printList(List<byte> buffer)
            {
                // Builds space-separated hex without leading zeros, so 0x05 shows as "5" and 0x3b
                // as "3b".
                string message = "";
                foreach (var item in buffer)
                    message += Convert.ToString(item, 16) + " ";

                MessageBox.Show(message);
            }
        }
    }
