/*
 * Controls a serial-attached device from a WPF window. Buttons send fixed byte commands or framed
 * byte lists through Port. Port's OneByteRecived feeds each received byte to
 * dalnomer.ProtocolBuilder, and dalnomer's and _laser's events call back into the handlers here.
 * Those handlers post label, status and chart updates to the UI thread through the Dispatcher. Two
 * timers, created in Window_Initialized but left stopped, repeat a command. aTimer polls status
 * after a measurement starts. Timer_for_StopEstimate resends the stop command after the stop
 * button is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Timers;
using MEASapp;
using System.IO.Ports;
using LiveCharts;
using LiveCharts.Wpf;

namespace MEASapp
{
    /// <summary>
    /// Callback signatures whose parameters match handlers below, for example UpdateDstTime fits
    /// RefreshDstTimelable and ReadyStatus fits StopTimer.
    /// </summary>
    public delegate void UpdateStatus(String status);
    public delegate void _ReturnDstFloat(float dst);
    public delegate void _ReturnListOfDstsFloat(List<float> distances);
    public delegate void ReadyStatus();
    public delegate void UpdateDstTime(String dst, String time);
    public delegate void b_UpdateStatus(byte[] status);
    public delegate void _OneByteRecived(byte item);
    public delegate void _ProtocolCmd(byte[] pkg);
    public delegate void _ParseLaserRequest(byte[] message);

    public partial class MainWindow : Window
    {
        public MySerialPort Port;
        public Laser _laser;
        public RFDevice dalnomer;
        System.Timers.Timer aTimer;
        System.Timers.Timer Timer_for_StopEstimate;
        /// <summary>
        /// Number of resend ticks since the stop button was pressed; reset to 0 on each start and
        /// on each abort.
        /// </summary>
        int CountOfInvokes_Timer_for_StopEstimate;
        /// <summary>
        /// Chart window reused across calls; it is replaced only when no window of that type is
        /// open.
        /// </summary>
        statusbartest _statusbar;

        /// <summary>
        /// Complete frames sent as-is; callers pass the length separately, so the count argument
        /// must match the array size (5 for most, 6 for GetDistPower).
        /// </summary>
        byte[] GetStatus = new byte[5] { 0x24, 0x08, 0x01, 0x28, 0x3B };//GetStatusCmd 
        byte[] DoMeasure = new byte[5] { 0x24, 0x08, 0x05, 0x49, 0x3B }; //STATUS MUST BE READY(0x0)
        //STATUS MUST BE ReadyToGive(0x1)
        byte[] GetDist = new byte[5] { 0x24, 0x08, 0x04, 0x17, 0x3B };//MedmeasCmd SHOULD BE LOOP
        byte[] GetDistTime = new byte[5] { 0x24, 0x08, 0x0C, 0xd5, 0x3B };
        byte[] GetDistPower = new byte[6] { 0x24, 0x08, 0x0F, 0x00, 0x3D, 0x3B }; //#16
        byte[] StopEstimateCmd = new byte[] { 0x24, 0x08, 0xAB, 0xF9, 0x3B };//#21****-- send, till not zero after 0x00
        /// <summary>
        /// Holds the same bytes as StopEstimateCmd.
        /// </summary>
        byte[] SelectedTargetDistance = new byte[5] { 0x24, 0x08, 0xAB, 0xF9, 0x3B };//#21

        byte[] test = new byte[] { 0x08,//* pair of bytes without $ and N*
            0x0b, 0xcd, 0xcc, 0xcc, 0x3D , 0x14, 0x2f, 0x3B, 0x24 //$
        };

        byte[] GetTemperature = new byte[] { 0x24, 0x08, 0x0A, 0x08, 0x3B };

        byte[] ChangePrintFormat = new byte[] { 0x24, 0x08, 0x20, 0x55, 0x3B  };
        //#33
        //BusySignal 0x24, 0x08, 0x80, 0xF2, 0x3B
        //Unrecognized cmd 0x08, 0x81, 0x81, 0x24, 0x3B
        //CRC 0x08, 0x82, 0x0F, 0x24, 0x3B
        private void StopTimer()
        {
            // Disabling first ends the status polling started by DoMeas_Click, then the distance
            // is requested once.
            aTimer.Enabled = false;
            Port.SendBytes(GetDist, 5);
        }

        private void RefreshStatusAuto(object obj, ElapsedEventArgs e)
        {
            // A non-zero result from SendBytes is treated as a send failure, which ends polling
            // instead of retrying every 200 ms.
            if (Port.SendBytes(GetStatus, 5) != 0)
            {
                StopTimer();
            }
        }

        private void RefreshEstimateTimerHandle(object obj, ElapsedEventArgs e)
        {
            // Ticks come on pool threads and may overlap; a tick that finds another still running
            // is skipped.
            if (!System.Threading.Monitor.TryEnter(Timer_for_StopEstimate))
                return;
            try
            {
                CountOfInvokes_Timer_for_StopEstimate++;
                // At a 10 ms interval, 200 ticks is roughly two seconds of resending without the
                // device answering through onStopEstimate.
                if (CountOfInvokes_Timer_for_StopEstimate > 200)
                {
                    Timer_for_StopEstimate.Stop();
                    CountOfInvokes_Timer_for_StopEstimate = 0;
                    MessageBox.Show("Stop Estimate Aborted because not response from object");
                }
                // Each tick resends the stop command; the timer is stopped here on a send failure,
                // or by StopEstimateHandle when the device reports the stop.
                if (Port.SendBytes(StopEstimateCmd, StopEstimateCmd.Length) != 0)
                {
                    Timer_for_StopEstimate.Stop();
                    CountOfInvokes_Timer_for_StopEstimate = 0;
                    MessageBox.Show("Stop Estimate Aborted because not smth error with com port");
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(Timer_for_StopEstimate);
            }
        }

        private void RefreshPortList()
        {
            // Rebuilds the combo box from the system's current port names, so ports added or
            // removed since the last refresh show up.
            Port.PortsList = SerialPort.GetPortNames();
            ComList.Items.Clear();
            for (int i = 0; i < Port.PortsList.Length; i++)
            {
                ComList.Items.Add(Port.PortsList[i]);
            }
            // Preselects the first port so that RetPortListSelected returns a name without the
            // user choosing one.
            ComList.SelectedIndex = 0;
        }

        public void RefreshStatusDesc(byte[] status)
        {
            String StatusStr = "";
            // Only the first byte is read; values other than 0, 1 or 2 leave the text empty, and
            // an empty array throws.
            switch (status[0])
            {
                case 0:
                    StatusStr = "Ready";
                    break;
                case 1:
                    StatusStr = "Distance ready";
                    break;
                case 2:
                    StatusStr = "Busy";
                    break;
            }
            // BeginInvoke lets this run from any thread; the label is set later on the UI thread.
            Dispatcher.BeginInvoke(new Action(() => StatusDesc.Content = StatusStr), null);
        }

        /// <summary>
        /// Clears the status text, used after refreshing the port list or closing the port.
        /// </summary>
        public void RefreshStatusDesc()
        {
            Dispatcher.BeginInvoke(new Action(() => StatusDesc.Content = ""), null);
        }

        public void RefreshDstlable(String dst)
        {
            Dispatcher.BeginInvoke(new Action(() => DistanceLable.Content = dst), null);
        }

        public void RefreshDstTimelable(String dst, String time)
        {
            // The two updates are queued separately, so the UI thread may draw one before the
            // other.
            Dispatcher.BeginInvoke(new Action(() => DistanceLable.Content = dst), null);
            Dispatcher.BeginInvoke(new Action(() => TimeLable.Content = time), null);
        }

        public void RefreshLable(String value)
        {
            Dispatcher.BeginInvoke(new Action(() => TimeLable.Content = value), null);
        }

        public void RefreshLaserStatus(bool isOn, String voltage)
        {
            Dispatcher.BeginInvoke(new Action(() => LaserStatus.Content = isOn ? "ON" : "OFF"), null);
            Dispatcher.BeginInvoke(new Action(() => VoltageDisp.Content = voltage), null);
        }

        private void checkstatusbar()
        {
            // Opens a chart window only if none of that type is open, so repeated points go to a
            // single window.
            if (Application.Current.Windows.OfType<statusbartest>().Count() == 0)
            {
                _statusbar = new statusbartest();
                _statusbar.Show();
            }
        }

        public void RefreshChart(float value)
        {
            // Both actions are queued in order, so the window exists before the value is added to
            // its first series.
            Dispatcher.BeginInvoke(new Action(() => checkstatusbar()), null);
            Dispatcher.BeginInvoke(new Action(() => _statusbar.SeriesCollection1[0].Values.Add((double)value)), null);
        }

        public void ShowStrobHandle(List<float> distances)
        {
            // Joins the values with spaces, e.g. [1.5, 2, 3.25] becomes "1.5 2 3.25".
            String s = String.Join(" ", distances);
            Dispatcher.BeginInvoke(new Action(() => DistanceLable.Content = s), null);
        }

        public void ShowErrorHandle()
        {
            MessageBox.Show("Error");
        }

        private String RetPortListSelected()
        {
            return ComList.Text;
        }

        public void StopEstimateHandle()
        {
            // Stops the resend timer only if it is still running, since this may arrive after the
            // tick limit has already stopped it.
            if (Timer_for_StopEstimate.Enabled)
            {
                Timer_for_StopEstimate.Stop();
            }
            MessageBox.Show("Estimate Stoped");
        }

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Initialized(object sender, EventArgs e)
        {
            // Order matters: the port, device and laser objects must exist before their events are
            // subscribed below.
            Port = new MySerialPort(115200);
            _laser = new Laser();
            dalnomer = new RFDevice();
            RefreshPortList();
           // Every received byte goes to the device parser, which raises the events handled in
           // this window.
           Port.OneByteRecived += dalnomer.ProtocolBuilder;
           dalnomer.OnStatusUpdate += RefreshStatusDesc;
           dalnomer.OnDistanceUpdate += RefreshDstlable;
           dalnomer.onReadyStatus += StopTimer;
           dalnomer.UpdateDstAndTime += RefreshDstTimelable;
           dalnomer.ParseLaserRequest += _laser.ParseLaser;
           dalnomer.OnRefreshLable += RefreshLable;
           dalnomer.showStob += ShowStrobHandle;
           dalnomer.showError += ShowErrorHandle;
           dalnomer.onStopEstimate += StopEstimateHandle;
           dalnomer.RepeatEstimateHandleEvent += RefreshChart;
           _laser.UpdateDisplay += RefreshLaserStatus;
           // Polls status every 200 ms once enabled by DoMeas_Click, and stops when the device
           // raises onReadyStatus.
           aTimer = new System.Timers.Timer();
           aTimer.Interval = 200;
           aTimer.Elapsed += RefreshStatusAuto;
           aTimer.AutoReset = true;
           // Resends the stop command every 10 ms after Stop_estimate_button_Click starts it.
           Timer_for_StopEstimate = new System.Timers.Timer();
           Timer_for_StopEstimate.Interval = 10;
           Timer_for_StopEstimate.Elapsed += RefreshEstimateTimerHandle;
           Timer_for_StopEstimate.AutoReset = true;
            
        }

        private void Refresh_Click(object sender, RoutedEventArgs e)
        {
            RefreshPortList();
            RefreshStatusDesc();
        }

        private void PortOpen_Close_Click(object sender, RoutedEventArgs e)
        {
            if (Port.IsOpen)
            {
                Port.Close();
                PortOpen_Close.Content = "Open";
                ComList.IsEnabled = true;
                Refresh.IsEnabled = true;
                // Status polling is ended together with the port, so no poll ticks continue after
                // closing.
                if (aTimer.Enabled)
                {
                    StopTimer();
                }
                RefreshStatusDesc();
            }
            else
            {
                // Port.Open returning 0 is treated as success; only then are port selection and
                // refresh locked and the laser queried.
                if (Port.Open(RetPortListSelected()) == 0)
                {
                   PortOpen_Close.Content = "Close";
                   ComList.IsEnabled = false;
                   Refresh.IsEnabled = false;
                   _laser.GetStatus(Port);
                }
            }
        }

        private void Status_Click(object sender, RoutedEventArgs e)
        {
            Port.SendBytes(GetStatus, 5);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Port.Close();
        }

        private void DoMeas_Click(object sender, RoutedEventArgs e)
        {
            // Labels are cleared and polling begins only if the measure command went out; the
            // result then arrives through the status and distance events.
            if(Port.SendBytes(DoMeasure, 5)==0)
            {
                DistanceLable.Content = "";
                StatusDesc.Content = "";
                TimeLable.Content = "";
                aTimer.Enabled = true;
            }


        }

        private void GetDst_Click(object sender, RoutedEventArgs e)
        {
            Port.SendBytes(GetDist, 5);
        }

        private void DoMeasTime_Click(object sender, RoutedEventArgs e)
        {
            // Unlike DoMeas_Click, no polling starts here, so the reply is expected through
            // UpdateDstAndTime.
            if(Port.SendBytes(GetDistTime, 5)==0)
            {
                DistanceLable.Content = "";
                StatusDesc.Content = "";
                TimeLable.Content = "";

            }

        }

        private void TurnLaser_Click(object sender, RoutedEventArgs e)
        {
            _laser.DoTurnLaser(Port);
        }

        private void LaserDown_Click(object sender, RoutedEventArgs e)
        {

            // The bool selects the direction: false here, true in LaserUp_Click.
            _laser.AdjustVoltage(Port, false);
        }

        private void LaserUp_Click(object sender, RoutedEventArgs e)
        {
            _laser.AdjustVoltage(Port, true);
        }

        private void DoMeasPower_Click(object sender, RoutedEventArgs e)
        {
            DistanceLable.Content = "";
            StatusDesc.Content = "";
            TimeLable.Content = "";
            Port.SendBytes(GetDistPower, 6);
        }

        private void Repeat_estimate_button_click(object sender, RoutedEventArgs e)
        {
            int count=0;

            // If parsing fails, count stays 0 and the else branch reports the bad input without
            // sending.
            var IsParsed = Int32.TryParse(count_estimates.Text, out count);
            // Unlike the fixed arrays, this list has no leading 0x24 and no trailing 0x3B byte;
            // those arrays are sent with SendBytes, while lists go to SendBytes_DLE_CRC.
            List<byte> test_b = new List<byte>(){
                0x08,
                0x0b, 0xcd,0xcc, 0xcc, 0x3d};
            byte[] byte_numbers;

            if (Application.Current.Windows.OfType<statusbartest>().Count() == 0)
            {
                _statusbar = new statusbartest();
                _statusbar.Show();
            }
            else
            {
                // An already open chart is cleared so the new run's points start from an empty
                // series.
                _statusbar.SeriesCollection1[0].Values.Clear();
            }

            if (IsParsed)
            { 
                // Appends the count's 4 bytes in machine byte order; on a little-endian machine,
                // 100 gives 0x64, 0x00, 0x00, 0x00, making a 10-byte list.
                byte_numbers=BitConverter.GetBytes(count);
                foreach (var data in byte_numbers)
                {
                    test_b.Add(data);
                }
                Port.SendBytes_DLE_CRC(test_b);
            }
            else
            {
                MessageBox.Show("Не верный формат числа");
            }
        }

        private void Temeperature_button_click(object sender, RoutedEventArgs e)
        {
            Port.SendBytes(GetTemperature, GetTemperature.Length);
        }

        private void Charts_type_button_click(object sender, RoutedEventArgs e)
        {
            Port.SendBytes(ChangePrintFormat, ChangePrintFormat.Length);
        }

        private void Strob_click(object sender, RoutedEventArgs e)
        {
            List<byte> temp = new List<byte>() { 
                0x08,
                0x3f,
                0x03                       
            };

            // Clears the label first so the strobe values from ShowStrobHandle replace it.
            Dispatcher.BeginInvoke(new Action(() => DistanceLable.Content = ""), null);
           
            Port.SendBytes_DLE_CRC(temp);

        }

        private void Stop_estimate_button_Click(object sender, RoutedEventArgs e)
        {
            // The first send happens here; the counter is reset before the timer starts so the
            // 200-tick limit counts from this press.
            if (Port.SendBytes(StopEstimateCmd, StopEstimateCmd.Length) == 0)
            {
                CountOfInvokes_Timer_for_StopEstimate = 0;
                Timer_for_StopEstimate.Start();
            }
        }


    }
}
