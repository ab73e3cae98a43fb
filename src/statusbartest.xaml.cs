    /*
     * Window that binds to itself and exposes one chart series collection, which starts with a
     * single empty line series of doubles. Closing the window clears the collection.
     */
    using System.Windows;
    using LiveCharts;
    using LiveCharts.Wpf;

    namespace MEASapp
    {
        /// <summary>
        /// Логика взаимодействия для statusbartest.xaml
        /// </summary>
        public partial class statusbartest : Window
        {
            public statusbartest()
            {
                InitializeComponent();

                SeriesCollection1 = new SeriesCollection { new LineSeries { Values = new ChartValues<double>() } };
                // Assigned after SeriesCollection1 is set, because that property raises no change
                // notification.
                DataContext = this;
            }

            public SeriesCollection SeriesCollection1 { get; set; }

            private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
            {
                SeriesCollection1.Clear();
            }
        }
    }
