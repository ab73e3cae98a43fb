    /*
     * Models a laser's on/off state and voltage, and sends fixed six-byte command frames through a
     * MySerialPort. ParseLaser takes a received packet, stores the on flag and voltage, and then
     * raises UpdateDisplay with the voltage as text. DoTurnLaser chooses its command from isOn,
     * and only ParseLaser changes isOn, so the command reflects the last status packet that was
     * parsed.
     */
    using System.Windows.Controls;
    using System;

    namespace MEASapp
    {
        public class Laser
        {
            public delegate void _UpdateDisplay(bool isOn, string Voltage);
            public event _UpdateDisplay UpdateDisplay;

            public bool isOn;
            public float Voltage;
            private string Voltage_str;

            private byte[] LaserOff = new byte[] { 0x24, 0x08, 0x08, 0x03, 0xb1, 0x3b };
            private byte[] LaserOn = new byte[] { 0x24, 0x08, 0x08, 0x04, 0x32, 0x3b };
            private byte[] GetStatusLaser = new byte[] { 0x24, 0x08, 0x08, 0x00, 0x53, 0x3b };

            //Приведение к устойчивому состоянию
            public Laser()
            {
                isOn = false;
                Voltage = 0f;
            }

            //Посылает команду на выключение включение
            public void DoTurnLaser(MySerialPort _Port)
            {
                // Sends the off frame when isOn is true and the on frame otherwise. isOn is not
                // changed here, so two calls made before a reply arrives send the same frame
                // twice.
                _Port.SendBytes(isOn ? LaserOff : LaserOn, 6);
            }

            //Связывает команду c типом получаемого сигнала (increase,decrease)
            public void AdjustVoltage(MySerialPort _Port, bool trend)
            {
                byte[] VoltageChangeValue = new byte[] { 0x24, 0x08, 0x08, 0x00, 0x00, 0x3b };
                // Bytes 3 and 4 are set as a pair from trend: false gives 0x01 and 0x0d, and true
                // gives 0x02 and 0xef.
                VoltageChangeValue[3] = !trend ? (byte)0x01 : (byte)0x02;
                VoltageChangeValue[4] = !trend ? (byte)0x0d : (byte)0xef;
                _Port.SendBytes(VoltageChangeValue, 6);
            }

            //Запрашивает текущий статус лазера
            public void GetStatus(MySerialPort _Port)
            {
                _Port.SendBytes(GetStatusLaser, 6);
            }

            //Вход : пакет с бинарными данными
            //Задача разобрать пакет и вывести параметры
            public void ParseLaser(byte[] message)
            {
                // message[2] is the on flag, where any nonzero value means on, and message[3..6]
                // is a four-byte float read in machine byte order. The packet must therefore be at
                // least seven bytes long.
                byte[] buf = { message[3], message[4], message[5], message[6] };
                isOn = message[2] > 0;
                Voltage = BitConverter.ToSingle(buf, 0);
                Voltage_str = BitConverter.ToSingle(buf, 0).ToString();
                // Subscribers get the voltage as a string, while the float value stays in the
                // Voltage field.
                if (UpdateDisplay != null)
                    UpdateDisplay(isOn, Voltage_str);
            }

            //Выводит состояние лазера и напряжение в метки
            private void OutputLaser(Label _LaserStatus, Label _VoltageDisp)
            {
                _LaserStatus.Content = isOn ? "ON" : "OFF";
                _VoltageDisp.Content = Voltage.ToString();
            }
        }
    }
